/*
 * HSV colour mixer that takes colour, dimmer and strobe values and writes them as hue, saturation
 * and value through three nested range handlers. The nested nodes come either from the int
 * constructor or from the h/hue, s/saturation and v/value DDF children, each of which must appear
 * exactly once. Colour and dimmer are combined: the value channel receives the colour's value
 * times the dimmer fraction. Strobe is emulated in software. StrobeEmulator events flip strobeOff
 * and replay the last strobe context, which forces the value channel to 0 in the off phase and
 * restores it in the on phase. Dependencies are the distinct union of the three nested nodes'
 * dependencies.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using LumosLIB.Tools;
using org.symefen.lumos.Kernel.DeviceProperties;
using org.symefen.lumos.Kernel.DeviceProperties.Base;
using org.symefen.lumos.Kernel.Exceptions;
using org.symefen.lumos.Kernel.HAL.Handler.Helper;
using org.symefen.lumos.Kernel.HAL.Handler.Matrix;
using org.symefen.lumos.Kernel.PropertyType;


namespace org.symefen.lumos.Kernel.HAL.Handler.Color
{
    /// <summary>
    /// This is an instantiable class used as an HSV colormixer.
    /// </summary>
    sealed class HSVColorHandlerNode : AbstractHandlerNode
    {
        /// <summary>
        /// These stay null until the int constructor or parseXmlNode sets them. Metadata,
        /// dependency and output methods dereference all three without checks.
        /// </summary>
        private RangesHandlerNode hueNode = null;
        private RangesHandlerNode saturationNode = null;
        private RangesHandlerNode valueNode = null;
        private DimmerProperty dimmerProperty;
        private StrobeEmulator strobeEmulator;
        /// <summary>
        /// strobeOff reflects the emulator's current phase, and lastStrobeContext is the context
        /// replayed when the emulator raises StrobeOn or StrobeOff.
        /// </summary>
        private bool strobeOff = false;
        private HALHandleContext lastStrobeContext;

        private HSVColorHandlerNode()
        {
            // The dimmer starts at full (1.0), so colour passes through unchanged until a dimmer
            // value arrives.
            DimmerValue = 1;
            ColorValue = System.Drawing.Color.Black;
        }

        public HSVColorHandlerNode(int hue, int saturation, int value)
            : this()
        {
            // Hue spans 0..360, while saturation and value span 0..1.
            hueNode = new RangesHandlerNode(0, 360, hue);
            saturationNode = new RangesHandlerNode(0, 1, saturation);
            valueNode = new RangesHandlerNode(0, 1, value);
            AddNestedHandler(hueNode);
            AddNestedHandler(saturationNode);
            AddNestedHandler(valueNode);
        }

        public LumosColor ColorValue { get; private set; }

        public double DimmerValue { get; set; }

        /// <summary>
        /// Reads 0 until the first strobe value creates the emulator, and the setter does nothing
        /// before then.
        /// </summary>
        public double StrobeValue { get { return strobeEmulator == null ? 0 : strobeEmulator.Frequency; } private set { if (strobeEmulator != null) strobeEmulator.Frequency = value; } }

        public ColorProperty ColorProperty { get; private set; }

        public DimmerProperty DimmerProperty { get { return dimmerProperty; } }

        public override string RequiredParentHandler { get { return HandlerFactory.GENERIC_COLOR; } }

        /// <summary>
        /// The IsHelperHandler flag makes repeated calls a no-op; each existing nested node is
        /// marked before this node is.
        /// </summary>
        public void SetHelperHandler()
        {
            if (!IsHelperHandler)
            {
                if (hueNode != null)
                    hueNode.SetHelperHandler();
                if (saturationNode != null)
                    saturationNode.SetHelperHandler();
                if (valueNode != null)
                    valueNode.SetHelperHandler();
                IsHelperHandler = true;
            }
        }

        public override void parseXmlNode(XmlNode ddfnode)
        {

            foreach (var node in ddfnode.ChildNodes.GetChildNodes())
            {
                AbstractRangesHandlerNode rmHandler = null;
                // Child names are matched case-insensitively in short or long form, and other
                // children are ignored.
                switch (node.Name.ToLowerInvariant())
                {
                    case "h":
                    case "hue":
                        if (hueNode != null)
                            throw XmlParseExceptionFactory.NodeAlreadyDefined("Hue", node);
                        // A second hue child throws, and the saturation and value cases below do
                        // the same.
                        hueNode = new RangesHandlerNode(0, 360, EZeroValueHandling.NORMAL, EDependencyBlockType.BY_TIMESTAMP);
                        rmHandler = hueNode;
                        hueNode.HandlerName = "hue";
                        break;

                    case "s":
                    case "saturation":
                        if (saturationNode != null)
                            throw XmlParseExceptionFactory.NodeAlreadyDefined("Saturation", node);
                        saturationNode = new RangesHandlerNode(0, 1, EZeroValueHandling.NORMAL, EDependencyBlockType.BY_TIMESTAMP);
                        rmHandler = saturationNode;
                        saturationNode.HandlerName = "saturation";
                        break;
                    case "v":
                    case "value":
                        if (valueNode != null)
                            throw XmlParseExceptionFactory.NodeAlreadyDefined("Value", node);
                        valueNode = new RangesHandlerNode(0, 1, EZeroValueHandling.NORMAL, EDependencyBlockType.BY_TIMESTAMP);
                        rmHandler = valueNode;
                        valueNode.HandlerName = "value";
                        break;

                }
                if (rmHandler != null)
                {
                    // Each node is attached as a nested handler before it parses its own XML and
                    // is marked as a helper.
                    AddNestedHandler(rmHandler);
                    rmHandler.parseXmlNode(node);
                    rmHandler.SetHelperHandler();
                }
            }
            // All three channels are mandatory, so a partial HSV definition fails here.
            if (hueNode == null || saturationNode == null || valueNode == null)
                throw XmlParseExceptionFactory.NotAllNodesDefined("Colors", ddfnode);
        }

        public override IDevicePropertyBase getNestedProperty(HAL.Handler.HALHandleContext parentContext, IPropertyHandlerNode nestedHandler)
        {
            // Maps each nested node to the matching part of ColorProperty, which is created when
            // PropHandleProperties is first read.
            if (nestedHandler == hueNode)
                return ColorProperty.Hue;
            if (nestedHandler == saturationNode)
                return ColorProperty.Saturation;
            if (nestedHandler == valueNode)
                return ColorProperty.Value;
            return base.getNestedProperty(parentContext, nestedHandler);
        }

        protected override void shutdownHandler()
        {
            base.shutdownHandler();
            // The emulator is disposed only if a strobe value ever created it.
            if (strobeEmulator != null)
                strobeEmulator.Dispose();
        }

        protected override PropertyHandlerWorker getPropertyWorker(IDeviceProperty prop)
        {
            if (prop is ColorProperty)
                return handleColorValue;
            if (prop is DimmerProperty)
                return handleDimmerValue;
            if (prop is StrobeProperty)
                return handleStrobeValue;
            // Any other property gets no worker here, and the base is not consulted.
            return null;
        }

        bool handleColorValue(HALHandleContext ctx)
        {
            // Both LumosColor and System.Drawing.Color are accepted. Any other value keeps the
            // previous ColorValue, which is still output again.
            if (ctx.Value is LumosColor)
                ColorValue = (LumosColor)ctx.Value;
            else if (ctx.Value is System.Drawing.Color)
                ColorValue = (System.Drawing.Color)ctx.Value;
            handlePropValue(false, ctx);
            ctx.AddHandleBag(new PropertyValueHandleBag(ctx.Property, ColorValue, HandlerName, getDependencies()));
            return true;
        }
        bool handleDimmerValue(HALHandleContext ctx)
        {
            // The dimmer is clamped to 0..100 and stored as a fraction: 40 becomes 0.4, and 150
            // clamps to 100 and becomes 1.0. The handle bag reports the clamped percentage.
            var d = ((double)ctx.Value).Limit(0, 100);
            DimmerValue = d / 100;
            handlePropValue(false, ctx);
            ctx.AddHandleBag(new PropertyValueHandleBag(ctx.Property, d, HandlerName, getDependencies()));
            return true;
        }
        bool handleStrobeValue(HALHandleContext ctx)
        {
            // Values that are not a Strobe are rejected with false and change nothing.
            var s = ctx.Value as Strobe;
            if (s == null)
                return false;
            lastStrobeContext = ctx;
            // The emulator is created lazily and subscribed once, on the first strobe value.
            if (strobeEmulator == null)
            {
                strobeEmulator = new StrobeEmulator("HSV-Color-Strobe");
                strobeEmulator.StrobeOff += handleEmulatorStrobeOff;
                strobeEmulator.StrobeOn += handleEmulatorStrobeOn;
            }
            // The handle bag reports the emulator's frequency converted back to a Strobe, not the
            // incoming object.
            StrobeValue = s.Speed;
            ctx.AddHandleBag(new PropertyValueHandleBag(ctx.Property, (Strobe)StrobeValue, HandlerName, getDependencies()));
            return true;
        }

        void handlePropValue(bool fromStrobe, HALHandleContext ctx)
        {
            double d = DimmerValue;
            var resultDimmer = ctx.Property is DimmerProperty;
            // During the off phase of an active strobe, colour and dimmer changes are stored but
            // not written; they show at the next StrobeOn.
            if (strobeOff && StrobeValue > 0 && !fromStrobe)
                return;
            // A strobe replay carries a StrobeProperty context, so it rewrites only the value
            // channel. Colour and dimmer updates rewrite all three channels.
            var h = (resultDimmer || !fromStrobe) ? hueNode.handlePropertyValue(ColorValue.Hue, ctx) : null;
            var s = (resultDimmer || !fromStrobe) ? saturationNode.handlePropertyValue(ColorValue.Saturation, ctx) : null;
            // For example, a colour value of 0.8 with the dimmer at 50 gives 0.4 on the value
            // channel, and the off phase of an active strobe gives 0.
            var v = valueNode.handlePropertyValue((strobeOff && StrobeValue > 0) ? 0 : (ColorValue.Value * d), ctx);
        }

        void handleEmulatorStrobeOff(object sender, EventArgs args)
        {
            strobeOff = true;
            // Replays the last strobe context so that only the value channel is driven to its off
            // or on level.
            handlePropValue(true, lastStrobeContext);
        }
        void handleEmulatorStrobeOn(object sender, EventArgs args)
        {
            strobeOff = false;
            handlePropValue(true, lastStrobeContext);
        }

        protected override List<PropertyDependencyBag> PropHandleProperties
        {
            get
            {
                // ColorProperty is created lazily, with 0 as the second constructor argument. The
                // bag's flag is set when the parent is a MatrixHandlerNode.
                if (ColorProperty == null)
                {
                    ColorProperty = new ColorProperty(ParentBeam, 0);
                }

                var props = new List<PropertyDependencyBag>();
                props.Add(new PropertyDependencyBag(ColorProperty, getDependencies(), ParentHandler is MatrixHandlerNode));
                return props;
            }
        }

        protected override List<PropertyDependencyBag> OptionalPropHandleProperties
        {
            get
            {
                // The dimmer is listed as optional and created lazily, like the colour property.
                if (dimmerProperty == null)
                {
                    dimmerProperty = new DimmerProperty(ParentBeam);
                }

                var props = new List<PropertyDependencyBag>();
                props.Add(new PropertyDependencyBag(dimmerProperty, getDependencies(), ParentHandler is MatrixHandlerNode));
                return props;
            }
        }

        protected override IPropertyType getPropTypeInstance(IDeviceProperty prop)
        {
            if (prop is ColorProperty)
                return new ColorType();
            if (prop is DimmerProperty)
                return new IntensityType<double>(0, 100);
            // The strobe range is whatever the emulator supports.
            if (prop is StrobeProperty)
                return new StrobeType(StrobeEmulator.EMULATOR_MIN, StrobeEmulator.EMULATOR_MAX);
            return null;
        }

        protected override HALDevicePropertyMetadata getPropHalMetadata(IDeviceProperty prop)
        {
            var result = new HALDevicePropertyMetadata();
            // The metadata is composed from the three channel nodes in hue, saturation, value
            // order.
            result.AddChildMetadata(hueNode.getHalMetadata(prop));
            result.AddChildMetadata(saturationNode.getHalMetadata(prop));
            result.AddChildMetadata(valueNode.getHalMetadata(prop));
            return result;
        }

        protected override IEnumerable<string> getDependencies()
        {
            // A dependency shared by several channels appears only once.
            var result = hueNode.Dependencies.Concat(saturationNode.Dependencies).Concat(valueNode.Dependencies);
            return result.Distinct();
        }

        public IEnumerable<string> Dependencies { get { return getDependencies(); } }

        protected override bool setDependencyOwnerHook(string dependend)
        {
            // The base result is returned unchanged, and ownership is also passed to each channel
            // node that lists the dependency.
            var r = base.setDependencyOwnerHook(dependend);
            if (hueNode.Dependencies.Contains(dependend))
                hueNode.setDependencyOwner(dependend);
            if (saturationNode.Dependencies.Contains(dependend))
                saturationNode.setDependencyOwner(dependend);
            if (valueNode.Dependencies.Contains(dependend))
                valueNode.setDependencyOwner(dependend);
            return r;
        }

        protected override object getPropBlackoutValue(IDeviceProperty prop)
        {
            // Blackout is the black colour constant and a dimmer of 0. Highlight below uses the
            // highlight constant and 100.
            if (prop is ColorProperty)
                return LumosColor.BLACKOUT_VALUE;
            if (prop is DimmerProperty)
                return (double)0;
            return null;
        }

        protected override object getPropHighlightValue(IDeviceProperty prop)
        {
            if (prop is ColorProperty)
                return LumosColor.HIGHLIGHT_VALUE;
            if (prop is DimmerProperty)
                return (double)100;
            return base.getPropHighlightValue(prop);
        }

        /// <summary>
        /// Null until PropHandleProperties has been read once.
        /// </summary>
        protected override IDeviceProperty SingleHandleProperty
        {
            get { return ColorProperty; }
        }
    }

}
