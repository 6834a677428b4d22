/*
 * Combines a pan axis and a tilt axis into one position property for a beam. parseXmlNode must run
 * first: it creates a PanTiltHandlerNode helper for each of the pan and tilt child nodes, and the
 * invert, offset and range members read from those helpers. Incoming positions go through
 * handlePositionValue, which sends each set component through the matching helper, optionally
 * swapped, and replaces the handle bag with the combined result. Invert, offset and flip are also
 * exposed as dynamic property parameters; changing any of them re-runs the last handled context
 * through ReprocessNode and hands it to the mixer.
 */
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using LumosLIB.Kernel;
using LumosLIB.Kernel.Log;
using LumosLIB.Tools;
using org.symefen.lumos.Kernel.DeviceProperties;
using org.symefen.lumos.Kernel.DeviceProperties.Base;
using org.symefen.lumos.Kernel.Exceptions;
using org.symefen.lumos.Kernel.Mixer;
using org.symefen.lumos.Kernel.PropertyType;
using System;
using System.Collections;

namespace org.symefen.lumos.Kernel.HAL.Handler.Position
{
    internal sealed class PositionHandlerNode : AbstractHandlerNode
    {
        /// <summary>
        /// These parameter names are matched exactly in the switch statements below; only the flip
        /// parameter is compared ignoring case.
        /// </summary>
        private const string PARA_INVERT_PAN = "Invert Pan";
        private const string PARA_INVERT_TILT = "Invert Tilt";
        private const string PARA_OFFSET_PAN = "Offset Pan";
        private const string PARA_OFFSET_TILT = "Offset Tilt";

        private PositionHandlerNode()
        {
            // Starts at a default position, so a value that sets only one axis still has a
            // previous value for the other.
            this.PositionValue = new Kernel.PropertyType.Position();
        }

        private PositionProperty positionProperty;

        public Kernel.PropertyType.Position PositionValue { get; private set; }

        private PanTiltHandlerNode panNode = null;

        /// <summary>
        /// Reads and writes the pan helper's Invert flag, so panNode must already exist. A real
        /// change triggers ReprocessNode, while setting the current value does nothing.
        /// </summary>
        public bool InvertPan
        {
            get { return this.panNode.Invert; }
            private set
            {
                if (value != this.panNode.Invert)
                {
                    this.panNode.Invert = value;
                    this.ReprocessNode();
                }
            }
        }

        private PanTiltHandlerNode tiltNode = null;

        public bool InvertTilt
        {
            get { return this.tiltNode.Invert; }
            private set
            {
                if (value != this.tiltNode.Invert)
                {
                    this.tiltNode.Invert = value;
                    this.ReprocessNode();
                }
            }
        }

        /// <summary>
        /// Differences of 0.001 or less are ignored, so moving the offset from 10.0 to 10.0005
        /// neither stores the value nor reprocesses.
        /// </summary>
        public double OffsetPan
        {
            get { return this.panNode.Offset; }
            private set
            {
                if (Math.Abs(value - this.panNode.Offset) > 0.001)
                {
                    this.panNode.Offset = value;
                    this.ReprocessNode();
                }
            }
        }

        public double OffsetTilt
        {
            get { return this.tiltNode.Offset; }
            private set
            {
                if (Math.Abs(value - this.tiltNode.Offset) > 0.001)
                {
                    this.tiltNode.Offset = value;
                    this.ReprocessNode();
                }
            }
        }

        private bool _flipPanTilt = false;
        /// <summary>
        /// Swaps which helper handles each incoming component and the order of the type's bounds;
        /// only a real change triggers ReprocessNode.
        /// </summary>
        public bool FlipPanTilt
        {
            get
            {
                return this._flipPanTilt;
            }
            set
            {
                if (value != this._flipPanTilt)
                {
                    this._flipPanTilt = value;
                    this.ReprocessNode();
                }
            }
        }

        public override void parseXmlNode(XmlNode ddfnode)
        {
            // Base parsing runs before the children are examined. Child names are lower-cased, so
            // 'Pan' and 'PAN' both match, and any other child name is ignored.
            base.parseXmlNode(ddfnode);

            foreach (XmlNode node in LumosTools.GetChildNodes(ddfnode.ChildNodes))
            {
                PanTiltHandlerNode helper = null;
                switch (node.Name.ToLowerInvariant())
                {
                    case "pan":
                        // A second pan or tilt child throws, so each helper is created exactly
                        // once.
                        if (this.panNode != null)
                            throw XmlParseExceptionFactory.NodeAlreadyDefined("Pan", node);
                        helper = this.panNode = PanTiltHandlerNode.getDefaultInstance();
                        break;

                    case "tilt":
                        if (this.tiltNode != null)
                            throw XmlParseExceptionFactory.NodeAlreadyDefined("Tilt", node);
                        helper = this.tiltNode = PanTiltHandlerNode.getDefaultInstance();
                        break;
                }

                if (helper != null)
                {
                    // The helper is named after its XML node and registered as a nested handler
                    // before it parses its own node; only after that is it marked as a helper
                    // handler.
                    helper.HandlerName = node.Name.ToLowerInvariant();
                    this.AddNestedHandler(helper);
                    helper.parseXmlNode(node);
                    helper.SetHelperHandler();
                }
            }

            // Both axes are required; a definition missing either one fails after all children
            // have been read.
            if (this.panNode == null || this.tiltNode == null)
                throw XmlParseExceptionFactory.NotAllNodesDefined("Pan/Tilt", ddfnode);
        }

        public override IDevicePropertyBase getNestedProperty(HALHandleContext parentContext, IPropertyHandlerNode nestedHandler)
        {
            // Helpers are identified by reference and mapped to the Pan or Tilt sub-property of
            // the position property; any other handler falls back to the base lookup.
            if (object.ReferenceEquals(nestedHandler, this.panNode))
                return this.positionProperty.Pan;
            if (object.ReferenceEquals(nestedHandler, this.tiltNode))
                return this.positionProperty.Tilt;
            return base.getNestedProperty(parentContext, nestedHandler);
        }

        protected override PropertyHandlerWorker getPropertyWorker(IDeviceProperty prop)
        {
            if (prop is PositionProperty)
                return this.handlePositionValue;
            return null;
        }

        private bool handlePositionValue(HALHandleContext ctx)
        {

            var val = (PositionType)ctx.PropertyValue.Type;
            var posValue = val.PointValue;
            // A value with neither axis set is refused without touching PositionValue.
            if ((!posValue.PanSet) && (!posValue.TiltSet))
                return false;

            // Start from the last stored position, so an axis absent from this value keeps its
            // previous result.
            var pan = this.PositionValue.Pan;
            var tilt = this.PositionValue.Tilt;

            // Since && binds tighter than ||, this reads (not flipped and pan set) or (flipped and
            // tilt set). With flip on and only Tilt = 30 set, the pan helper processes 30 and its
            // result becomes the output tilt; the second block is skipped, so pan keeps its old
            // value.
            if (!(this.FlipPanTilt) && (posValue.PanSet) || (this.FlipPanTilt) && (posValue.TiltSet))
            {
                var tmpPan = this.panNode.handlePropertyValue((this.FlipPanTilt) ? posValue.Tilt : posValue.Pan, ctx);
                // If a helper returns no value, the whole call fails and PositionValue stays as it
                // was, even when the other axis was already computed into the local variables.
                if (!tmpPan.HasValue)
                    return false;
                if (this.FlipPanTilt)
                    tilt = (double)tmpPan.Value;
                else
                    pan = (double)tmpPan.Value;
            }

            if (!(this.FlipPanTilt) && (posValue.TiltSet) || (this.FlipPanTilt) && (posValue.PanSet))
            {
                var tmpTilt = this.tiltNode.handlePropertyValue((this.FlipPanTilt) ? posValue.Pan : posValue.Tilt, ctx);
                if (!tmpTilt.HasValue)
                    return false;
                if (this.FlipPanTilt)
                    pan = (double)tmpTilt.Value;
                else
                    tilt = (double)tmpTilt.Value;
            }

            // A new Position is stored rather than changing the old one. The context's bag is then
            // replaced so that later stages see the combined value under this handler's name and
            // dependencies.
            this.PositionValue = new Kernel.PropertyType.Position(pan, tilt);

            ctx.ReplaceHandleBag(new PropertyValueHandleBag(ctx.Property, this.PositionValue, this.HandlerName, this.getDependencies()));
            return true;
        }

        #region init

        protected override List<PropertyDependencyBag> PropHandleProperties
        {
            get
            {
                // Created on the first read and reused; getNestedProperty relies on this instance
                // to supply the Pan and Tilt sub-properties.
                if (this.positionProperty == null)
                {
                    this.positionProperty = new PositionProperty(this.ParentBeam);
                }

                List<PropertyDependencyBag> ret = new List<PropertyDependencyBag>();
                ret.Add(new PropertyDependencyBag(this.positionProperty, this.getDependencies()));
                return ret;
            }
        }

        protected override IPropertyType getPropTypeInstance(IDeviceProperty prop)
        {
            if (prop is PositionProperty)
            {

                if (!this.FlipPanTilt)
                {
                    // Unflipped, the bounds pair pan's range with the first coordinate and tilt's
                    // range with the second; when flipped, the two ranges trade places.
                    return new PositionType(new Kernel.PropertyType.Position(this.panNode.MinValue, this.tiltNode.MinValue), new Kernel.PropertyType.Position(this.panNode.MaxValue, this.tiltNode.MaxValue));
                }
                else
                {
                    return new PositionType(new Kernel.PropertyType.Position(this.tiltNode.MinValue, this.panNode.MinValue), new Kernel.PropertyType.Position(this.tiltNode.MaxValue, this.panNode.MaxValue));
                }
            }
            // Any other property gets no type.
            return null;
        }

        protected override List<DevicePropertyParameter> getPropParameters(IDevicePropertyBase prop)
        {
            var ret = base.getPropParameters(prop);
            // The five parameters are appended only for the position property and only when the
            // base list is not null.
            if ((prop is PositionProperty) && ret != null)
            {
                ret.Add(new DevicePropertyParameter(PositionHandlerNode.PARA_INVERT_PAN, typeof(bool), EGenericParameterOptions.Dynamic));
                ret.Add(new DevicePropertyParameter(PositionHandlerNode.PARA_INVERT_TILT, typeof(bool), EGenericParameterOptions.Dynamic));
                ret.Add(new DevicePropertyParameter(PositionHandlerNode.PARA_OFFSET_PAN, typeof(double), EGenericParameterOptions.Dynamic));
                ret.Add(new DevicePropertyParameter(PositionHandlerNode.PARA_OFFSET_TILT, typeof(double), EGenericParameterOptions.Dynamic));
                ret.Add(new DevicePropertyParameter(DevicePropertyParameter.PARA_FLIP_PANTILT, typeof(bool), EGenericParameterOptions.Dynamic));
            }
            return ret;
        }

        protected override object getPropParameter(DevicePropertyParameter parameter, IDevicePropertyBase prop) 
        {
            if (prop is PositionProperty)
            {
                // The flip name is matched ignoring case before the exact-name switch; unknown
                // names go to the base implementation.
                if (parameter.Name.EqualsIgnoreCase(DevicePropertyParameter.PARA_FLIP_PANTILT))
                    return this.FlipPanTilt;

                switch (parameter.Name)
                {
                    case PositionHandlerNode.PARA_INVERT_PAN:
                        return this.InvertPan;

                    case PositionHandlerNode.PARA_INVERT_TILT:
                        return this.InvertTilt;

                    case PositionHandlerNode.PARA_OFFSET_PAN:
                        return this.OffsetPan;

                    case PositionHandlerNode.PARA_OFFSET_TILT:
                        return this.OffsetTilt;
                }
            }
            return base.getPropParameter(parameter, prop);
        }

        protected override bool? testPropParameter(DevicePropertyParameter parameter, object value, IDevicePropertyBase prop)
        {

            if (prop is PositionProperty)
            {
                // Type checks are exact: an offset given as a boxed int fails 'value is double'
                // and is rejected.
                if (parameter.Name.EqualsIgnoreCase(DevicePropertyParameter.PARA_FLIP_PANTILT))
                    return value is bool;

                switch (parameter.Name)
                {
                    case PositionHandlerNode.PARA_INVERT_PAN:
                    case PositionHandlerNode.PARA_INVERT_TILT:
                        return value is bool;

                    case PositionHandlerNode.PARA_OFFSET_PAN:
                    case PositionHandlerNode.PARA_OFFSET_TILT:
                        return value is double;
                }
            }
            return base.testPropParameter(parameter, value, prop);
        }

        protected override bool? setPropParameter(DevicePropertyParameter parameter, object value, IDevicePropertyBase prop)
        {
            if (prop is PositionProperty)
            {
                if (parameter.Name.EqualsIgnoreCase(DevicePropertyParameter.PARA_FLIP_PANTILT))
                {
                    // A non-bool flip value returns false directly. A mistyped invert or offset
                    // value instead breaks out of the switch and is passed on to
                    // base.setPropParameter.
                    if (value is bool)
                    {
                        this.FlipPanTilt = (bool)value;
                        return true;
                    }
                    return false;
                }

                switch (parameter.Name)
                {
                    case PositionHandlerNode.PARA_INVERT_PAN:
                        if (value is bool)
                        {
                            this.InvertPan = (bool)value;
                            return true;
                        }
                        break;

                    case PositionHandlerNode.PARA_INVERT_TILT:
                        if (value is bool)
                        {
                        this.InvertTilt = (bool)value;
                        return true;
                    }break;

                    case PositionHandlerNode.PARA_OFFSET_PAN:
                        if (value is double)
                        {
                            this.OffsetPan = (double)value;
                            return true;
                        }
                        break;

                    case PositionHandlerNode.PARA_OFFSET_TILT:
                        if (value is double)
                        {
                            this.OffsetTilt = (double)value;
                            return true;
                        }
                        break;   
                }
            }
            return base.setPropParameter(parameter, value, prop);
        }

        private void ReprocessNode()
        {
            // Without a previously handled context there is nothing to redo, so a parameter change
            // takes effect only with the next value.
            var ctx = this.getLastHandleContext();
            if (ctx != null)
            {
                // After-handle processing and the mixer hand-off happen only when the value is
                // handled again successfully.
                if (this.handlePositionValue(ctx))
                {
                    this.ProcessContextAfterHandle(ctx);
                    SYMEFENMixer.getInstance().ProcessExternalHALContext(ctx);
                }
            }
        }

        protected override IEnumerable<string> getDependencies()
        {
            // The node depends on every dependency of either helper, with duplicates removed by
            // Union.
            return panNode.Dependencies.Union(tiltNode.Dependencies);
        }

        protected override bool setDependencyOwnerHook(string dependend)
        {
            // The base result is returned after the owner has also been set on each helper that
            // lists the dependency; a dependency shared by both helpers is passed to both.
            bool ret = base.setDependencyOwnerHook(dependend);
            if (this.panNode.Dependencies.Contains(dependend))
                this.panNode.setDependencyOwner(dependend);

            if (this.tiltNode.Dependencies.Contains(dependend))
                this.tiltNode.setDependencyOwner(dependend);

            return ret;
        }


        #endregion


        protected override IDeviceProperty SingleHandleProperty
        {
            // Null until PropHandleProperties has been read for the first time.
            get { return this.positionProperty; }
        }
    }
}
