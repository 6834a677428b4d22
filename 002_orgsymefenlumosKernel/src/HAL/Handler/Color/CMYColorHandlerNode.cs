/*
 * Maps a color value and an optional dimmer onto three nested range handlers for cyan, magenta and
 * yellow. parseXmlNode has to run first: it creates and registers the three channel handlers, and
 * most other members use them without null checks. An incoming color or dimmer value is stored in
 * ColorValue or DimmerValue, then handlePropValue scales each CMY component by the dimmer fraction
 * and hands it to its channel handler. The result is reported as a handle bag carrying the merged
 * dependencies of the three channels. The color and dimmer properties are created lazily by the
 * property list getters, and getNestedProperty maps each channel handler to the matching component
 * of that shared color property.
 */
using LumosLIB.Kernel.Log;
using LumosLIB.Tools;
using org.symefen.lumos.Kernel.DeviceProperties;
using org.symefen.lumos.Kernel.DeviceProperties.Base;
using org.symefen.lumos.Kernel.Exceptions;
using org.symefen.lumos.Kernel.HAL;
using org.symefen.lumos.Kernel.HAL.Handler;
using org.symefen.lumos.Kernel.PropertyType;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Xml;

namespace org.symefen.lumos.Kernel.HAL.Handler.Color
{
    /// <summary>
    /// Color and dimmer setting by cyan, magenta and yellow channels.
    /// </summary>
    internal sealed class CMYColorHandlerNode : AbstractHandlerNode
    {

        #region Properties

        /// <summary>
        /// For saving parameter in <see cref="getPropParameters"/>.
        /// </summary>
        private const String PARA_DEFAULT_COLOR = "Default Color";

        /// <summary>
        /// Channel handlers stay null until parseXmlNode meets their tag; a non-null field is how a
        /// second tag for the same channel is detected and rejected.
        /// </summary>
        private RangesHandlerNode cyanNode = null;
        private RangesHandlerNode magentaNode = null;
        private RangesHandlerNode yellowNode = null;

        /// <summary>
        /// Created on the first read of PropHandleProperties; getNestedProperty reads its
        /// components and SingleHandleProperty returns it, so that getter has to run before either
        /// of them.
        /// </summary>
        private ColorProperty colorProperty;
        private DimmerProperty dimmerProperty;

        /// <summary>
        /// Initializes an new instance of the <see cref="CMYColorHandlerNode" /> class.
        /// </summary>
        private CMYColorHandlerNode() : base()
        {
            // Color and dimmer persist between calls: a dimmer change reuses the last color and a
            // color change reuses the last dimmer. These start values cover whichever one arrives
            // first.
            ColorValue = System.Drawing.Color.Black;
            DimmerValue = 1d;
            // Seeds the ColorType built in getPropTypeInstance; it can be changed through the
            // "Default Color" parameter.
            this.DefaultColorValue = System.Drawing.Color.White;
        }


        /// <summary>
        /// Gets the calculated color value to hand down.
        /// </summary>
        public LumosColor ColorValue { get; private set; }
        /// <summary>
        /// Gets the calculated dimmer value to hand down.
        /// </summary>
        public double DimmerValue { get; private set; }

        /// <summary>
        /// Colors property has to handled by a generic handler.
        /// </summary>
        public override string RequiredParentHandler
        {
            get { return HandlerFactory.GENERIC_COLOR; }
        }

        private System.Drawing.Color DefaultColorValue { get; set; }

        #endregion


        #region Parse values

        /// <summary>
        /// See <see cref="PropertyHandlerNode.parseXmlNode(XmlElement)"/>.
        /// </summary>
        /// <param name="ddfnode">See <see cref="PropertyHandlerNode.parseXmlNode(XmlElement)"/>.</param>
        /// <exception cref="XmlParseException" />
        public override void parseXmlNode(XmlNode ddfnode)
        {

            base.parseXmlNode(ddfnode);

            // Child element names are lower-cased before matching, so "C", "c" and "Cyan" all
            // select the cyan channel. The short and long forms count as the same channel, so "c"
            // followed by "cyan" is rejected as a duplicate.
            foreach (XmlNode child in LumosTools.GetChildNodes(ddfnode.ChildNodes))
            {
                RangesHandlerNode handler = null;

                switch (child.Name.ToLowerInvariant())
                {
                    case "c":
                    case "cyan":
                        if (this.cyanNode != null)
                            throw XmlParseExceptionFactory.NodeAlreadyDefined("Cyan", child);


                        // Each channel handler is built with bounds 0 and 1. handlePropValue later
                        // passes it a color component multiplied by the dimmer fraction.
                        handler = cyanNode = new RangesHandlerNode(0d, 1d, EZeroValueHandling.NORMAL, EDependencyBlockType.BY_TIMESTAMP);
                        handler.HandlerName = "cyan";
                        break;
                    case "m":
                    case "magenta":
                        if (this.magentaNode != null)
                            throw XmlParseExceptionFactory.NodeAlreadyDefined("Magenta", child);

                        handler = magentaNode = new RangesHandlerNode(0d, 1d, EZeroValueHandling.NORMAL, EDependencyBlockType.BY_TIMESTAMP);
                        handler.HandlerName = "magenta";
                        break;
                    case "y":
                    case "yellow":
                        if (this.yellowNode != null)
                            throw XmlParseExceptionFactory.NodeAlreadyDefined("Yellow", child);

                        handler = yellowNode = new RangesHandlerNode(0d, 1d, EZeroValueHandling.NORMAL, EDependencyBlockType.BY_TIMESTAMP);
                        handler.HandlerName = "yellow";
                        break;
                    default:
                        // everything other is handled by @see RangesHandlerNode
                        // otherwise unknown tags will throw an exception.
                        break;
                }

                if (handler != null)
                {
                    // The channel handler is first attached as a nested handler, then parses its
                    // own child element, and is only then flagged with SetHelperHandler.
                    this.AddNestedHandler(handler);
                    handler.parseXmlNode(child);

                    handler.SetHelperHandler();
                }
            }

            // check all nodes defined
            if (this.cyanNode == null || this.magentaNode == null || this.yellowNode == null
                ) throw XmlParseExceptionFactory.NotAllNodesDefined("Colors", ddfnode);

        }

        /// <summary>
        /// See <see cref="AbstractHandlerNode.getNestedProperty"/>.
        /// </summary>
        /// <param name="parentContext"><see cref="AbstractHandlerNode.getNestedProperty"/>.</param>
        /// <param name="self"><see cref="AbstractHandlerNode.getNestedProperty"/>.</param>
        /// <returns><see cref="AbstractHandlerNode.getNestedProperty"/>.</returns>
        public override IDevicePropertyBase getNestedProperty(HALHandleContext parentContext, IPropertyHandlerNode nestedHandler)
        { 
            // The casts to Object force reference comparison, so only these exact handler
            // instances match. Each one gets the matching component of the one shared color
            // property.
            if ((Object)nestedHandler == (Object)this.cyanNode) return this.colorProperty.Cyan;
            if ((Object)nestedHandler == (Object)this.magentaNode) return this.colorProperty.Magenta;
            if ((Object)nestedHandler == (Object)this.yellowNode) return this.colorProperty.Yellow;

            // Any other nested handler is resolved by the base class.
            return base.getNestedProperty(parentContext, nestedHandler);
        }

        #endregion


        #region Property Access Methods

        /// <summary>
        /// See <see cref="PropertyHandlerNode.getPropertyWorker"/>.
        /// </summary>
        /// <param name="self"><see cref="PropertyHandlerNode.getPropertyWorker"/>.</param>
        /// <returns><see cref="PropertyHandlerNode.getPropertyWorker"/>.</returns>
        protected override PropertyHandlerWorker getPropertyWorker(IDeviceProperty prop)
        {
            // Color values go to handleColorValue and dimmer values to handleDimmerValue. Any
            // other property gets no worker.
            if (prop is ColorProperty) return handleColorValue;
            if (prop is DimmerProperty) return handleDimmerValue;
            return null;
        }

        private bool handleColorValue(HALHandleContext ctx)
        {
            // ctx.Value must be a LumosColor; any other type makes the cast throw.
            this.ColorValue = (LumosColor)ctx.Value;

            // Re-sends all three channels using the new color and the dimmer stored from earlier.
            handlePropValue(ctx);

            // return the new prop
            ctx.AddHandleBag(new PropertyValueHandleBag(ctx.Property, ColorValue, HandlerName, getDependencies()));

            return true;
        }

        private bool handleDimmerValue(HALHandleContext ctx)
        {
            // The percentage is clamped to 0..100 and then turned into a fraction. For example,
            // 150 becomes 100 and a fraction of 1.0, and 40 becomes 0.4. The bag reports the
            // clamped percentage, not the fraction.
            double rawPro = LumosTools.Limit((double)ctx.Value, 0, 100);

            this.DimmerValue = rawPro / 100;


            handlePropValue(ctx);

            // return the new prop
            ctx.AddHandleBag(new PropertyValueHandleBag(ctx.Property, rawPro, HandlerName, getDependencies()));

            return true;
        }


        private void handlePropValue(HALHandleContext ctx)
        {
            // Each channel receives its color component times the dimmer fraction. For example,
            // cyan 0.8 at dimmer 0.5 sends 0.4. The channels are sent in the order cyan, magenta,
            // yellow.
            object temp = this.cyanNode.handlePropertyValue(this.ColorValue.Cyan * this.DimmerValue, ctx);
            object temp2 = this.magentaNode.handlePropertyValue(this.ColorValue.Magenta * this.DimmerValue, ctx);
            object temp3 = this.yellowNode.handlePropertyValue(this.ColorValue.Yellow * this.DimmerValue, ctx);

        }

        #endregion


        #region Property Parameters

        /// <summary>
        /// See <see cref="PropertyHandlerNode.PropHandleProperties"/>.
        /// </summary>
        protected override List<PropertyDependencyBag> PropHandleProperties
        {
            get
            {
                // Built once and then reused, so every later read, as well as getNestedProperty
                // and SingleHandleProperty, sees the same instance.
                if (this.colorProperty == null)
                {
                    colorProperty = new ColorProperty(
                        ParentBeam,
                        0,
                        false,
                        true,
                        false
                    );
                }

                var result = new List<PropertyDependencyBag>();
                // A single bag pairs the color property with the merged, de-duplicated
                // dependencies of the three channels.
                result.Add(new PropertyDependencyBag(this.colorProperty, getDependencies()));

                return result;
            }
        }

        /// <summary>
        /// See <see cref="PropertyHandlerNode.PropHandleProperties"/>.
        /// </summary>
        protected override List<PropertyDependencyBag> OptionalPropHandleProperties
        {
            get
            {
                // The optional dimmer property follows the same lazy, single-instance pattern as
                // the color property.
                if (this.dimmerProperty == null)
                {
                    dimmerProperty = new DimmerProperty(
                        ParentBeam
                    );
                }

                var result = new List<PropertyDependencyBag>();
                result.Add(new PropertyDependencyBag(this.dimmerProperty, getDependencies()));

                return result;
            }
        }


        /// <summary>
        /// <see cref="AbstractHandlerNode.getPropTypeInstance"/>.
        /// </summary>
        /// <param name="self"><see cref="AbstractHandlerNode.getPropTypeInstance"/>.</param>
        /// <returns><see cref="AbstractHandlerNode.getPropTypeInstance"/>.</returns>
        protected override IPropertyType getPropTypeInstance(IDeviceProperty prop)
        {
            // System.Drawing.Color is a struct, so the returned type keeps the default color as it
            // is at this call. A later parameter change affects only instances created after it.
            if (prop is ColorProperty)
            {
                var tmp = new ColorType();
                tmp.ColorValue = this.DefaultColorValue;
                return tmp;
            }
            // A 0..100 intensity, matching the percentage that handleDimmerValue clamps to.
            if (prop is DimmerProperty) return new IntensityType<double>(0, 100, null);
            return null;
        }

        /// <summary>
        /// See <see cref="PropertyHandlerNode.getPropHalMetadata"/>.
        /// </summary>
        /// <param name="self"><see cref="PropertyHandlerNode.getPropTypeInstance"/>.</param>
        /// <returns><see cref="PropertyHandlerNode.getPropTypeInstance"/>.</returns>
        protected override HALDevicePropertyMetadata getPropHalMetadata(IDeviceProperty prop)
        {
            // Composite metadata whose children are the three channels' own metadata, added in
            // cyan, magenta, yellow order.
            var tmp = new HALDevicePropertyMetadata(-1, -1, -1, -1);
            tmp.AddChildMetadata(this.cyanNode.getHalMetadata(prop));
            tmp.AddChildMetadata(this.magentaNode.getHalMetadata(prop));
            tmp.AddChildMetadata(this.yellowNode.getHalMetadata(prop));
            return tmp;
        }

        /// <summary>
        /// See <see cref="PropertyHandlerNode.getPropBlackoutValue"/>.
        /// </summary>
        /// <param name="self"><see cref="PropertyHandlerNode.getPropBlackoutValue"/>.</param>
        /// <returns><see cref="PropertyHandlerNode.getPropBlackoutValue"/>.</returns>
        protected override object getPropBlackoutValue(IDeviceProperty prop)
        {
            // For blackout the dimmer goes to 0. Unlike the highlight lookup, other properties
            // return null here instead of falling back to the base class.
            if (prop is ColorProperty) return LumosColor.BLACKOUT_VALUE;
            if (prop is DimmerProperty) return 0d;
            return null;
        }

        /// <summary>
        /// See <see cref="PropertyHandlerNode.getPropHiglightValue"/>.
        /// </summary>
        /// <param name="self"><see cref="PropertyHandlerNode.getPropHiglightValue"/>.</param>
        /// <returns><see cref="PropertyHandlerNode.getPropHiglightValue"/>.</returns>
        protected override object getPropHighlightValue(IDeviceProperty prop)
        {
            if (prop is ColorProperty) return LumosColor.HIGHLIGHT_VALUE;
            // 100 is the top of the dimmer's 0..100 percentage scale; other properties fall back
            // to the base class.
            if (prop is DimmerProperty) return 100d;
            return base.getPropHighlightValue(prop);
        }

        /// <summary>
        /// See <see cref="PropertyHandlerNode.Range"/>.
        /// </summary>
        protected override IEnumerable<string> getDependencies()
        {
            // The three channels' dependency names are merged and duplicates removed. The sequence
            // is lazy, so it is re-evaluated on each enumeration and needs the channel handlers
            // created by parseXmlNode.
            return cyanNode.Dependencies
                .Concat(magentaNode.Dependencies)
                .Concat(yellowNode.Dependencies)                
                .Distinct()
                ;
        }

        /// <summary>
        /// Gets all dependencies that handled by this channels.
        /// Used for logging.
        /// </summary>
        public IEnumerable<string> Dependencies
        {
            // Recomputed on every read; nothing is cached.
            get { return getDependencies(); }
        }

        /// <summary>
        /// Sets the JaceDependencies.
        /// If no dependencies exist, the method will be ignored.
        /// Overrun this method, if special channel liks need to set.
        /// </summary>
        /// <param name="dependend">The new dependenies.</param>
        protected override bool setDependencyOwnerHook(string dependend)
        {
            // The base result is returned unchanged. Each channel is told to take ownership only
            // if it lists that dependency name, so one name can reach several channels.
            bool res = base.setDependencyOwnerHook(dependend);

            if (magentaNode.Dependencies.Contains(dependend)) magentaNode.setDependencyOwner(dependend);
            if (yellowNode.Dependencies.Contains(dependend)) yellowNode.setDependencyOwner(dependend);
            if (cyanNode.Dependencies.Contains(dependend)) cyanNode.setDependencyOwner(dependend);

            return res;
        }
        #endregion

        /// <summary>
        /// See <see cref="PropertyHandlerNode.SingleHandleProperty"/>.
        /// </summary>
        protected override IDeviceProperty SingleHandleProperty
        {
            get
            {
                // Null until the PropHandleProperties getter has created the color property.
                return this.colorProperty;
            }
        }

        #region PropertyParameters

        /// <summary>
        /// See <see cref="PropertyHandlerNode.getPropParameters"/>.
        /// </summary>
        /// <param name="self"><see cref="PropertyHandlerNode.getPropParameters"/>.</param>
        /// <returns><see cref="PropertyHandlerNode.getPropParameters"/>.</returns>
        protected override List<DevicePropertyParameter> getPropParameters(IDevicePropertyBase prop)
        {

            // Adds the "Default Color" parameter, typed as System.Drawing.Color, only for the
            // color property; the base list is kept for every property.
            var temp = base.getPropParameters(prop);
            if (prop is ColorProperty)
            {

                temp.Add(new DevicePropertyParameter(PARA_DEFAULT_COLOR, typeof(System.Drawing.Color)));
            }
            return temp;
        }

        protected override object getPropParameter(DevicePropertyParameter parameter, IDevicePropertyBase prop)
        {
            // string.Equals(string) is an ordinal, case-sensitive comparison, so only the exact
            // constant name matches.
            if (parameter.Name.Equals(PARA_DEFAULT_COLOR))
            {
                return DefaultColorValue;
            }
            else return base.getPropParameter(parameter, prop);
        }

        protected override bool? setPropParameter(DevicePropertyParameter parameter, Object value, IDevicePropertyBase prop)
        {
            if (parameter.Name.Equals(PARA_DEFAULT_COLOR))
            {
                // The value is stored in a single field whatever prop is passed. A value that is
                // not a Color makes the cast throw; testPropParameter is the check for that.
                this.DefaultColorValue = (System.Drawing.Color)value;
                return true;
            }
            else return base.setPropParameter(parameter, value, prop);
        }

        protected override bool? testPropParameter(DevicePropertyParameter parameter, Object value, IDevicePropertyBase prop)
        {
            // The is test is false for null and for any non-Color value, so both fail validation.
            if (parameter.Name.Equals(PARA_DEFAULT_COLOR)) return value is System.Drawing.Color;
            else return base.testPropParameter(parameter, value, prop);
        }

        #endregion
    }
}
