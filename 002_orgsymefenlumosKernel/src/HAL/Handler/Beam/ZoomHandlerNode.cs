/*
 * Handles a beam's zoom as a numeric value with no practical upper limit. It creates the zoom
 * property on first demand and describes its value as an intensity between the node's minimum and
 * maximum.
 */
using LumosLIB.Tools;
using org.symefen.lumos.Kernel.DeviceProperties;
using org.symefen.lumos.Kernel.PropertyType;
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;

namespace org.symefen.lumos.Kernel.HAL.Handler.Beam
{
    sealed class ZoomHandlerNode : AbstractRangesHandlerNode
    {
        /// <summary>
        /// Uses the base constructor form that takes no explicit minimum and maximum, unlike the
        /// iris node.
        /// </summary>
        private ZoomHandlerNode() : base(EZeroValueHandling.NORMAL, EDependencyBlockType.BY_TIMESTAMP)
        { }

        protected override IEnumerable<SupportedRanges> CheckedRanges
        {
            get
            {
                // The checked range starts at 0 and reaches up to Double.MaxValue.
                yield return SupportedRanges.CreateError(0, Double.MaxValue);
            }
        }

        protected override IPropertyType getPropTypeInstance(IDeviceProperty prop)
        {
            var min = MinValue;
            var max = MaxValue;
            // Built from MinValue and MaxValue, with MaxValue also passed as the third argument. A
            // DefaultVal, when set, then replaces DoubleValue.
            var pt = new IntensityType<double>(min, max, max);
            if (this.DefaultVal != null)
                pt.DoubleValue = this.DefaultVal.Value;
            return pt;
        }

        protected override PropertyHandlerWorker getPropertyWorker(IDeviceProperty prop)
        {
            // Only ZoomProperty gets the numeric worker; any other property yields null.
            if (prop is ZoomProperty)
                return handleNumericValue;

            else
                return null;
        }

        private ZoomProperty zoomProperty;

        protected override List<PropertyDependencyBag> PropHandleProperties
        {
            get
            {
                // Created once for ParentBeam and then reused, while each read builds a new list
                // with fresh dependencies.
                if (this.zoomProperty == null)
                {
                    this.zoomProperty = new ZoomProperty(this.ParentBeam);
                }
                var ret = new List<PropertyDependencyBag>();
                ret.Add(new PropertyDependencyBag(this.zoomProperty, getDependencies()));
                return ret;
            }
        }

        protected override IDeviceProperty SingleHandleProperty
        {
            get
            {
                // Stays null until PropHandleProperties has been read once.
                return this.zoomProperty;
            }
        }
    }
}
