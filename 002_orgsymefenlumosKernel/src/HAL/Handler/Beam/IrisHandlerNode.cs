/*
 * Handles a beam's iris as a numeric value from 0 to 100. It creates the iris property on first
 * demand and describes its value as an intensity between the node's minimum and maximum.
 */
using LumosLIB.Tools;
using org.symefen.lumos.Kernel.DeviceProperties;
using org.symefen.lumos.Kernel.PropertyType;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;

namespace org.symefen.lumos.Kernel.HAL.Handler.Beam
{
    sealed class IrisHandlerNode : AbstractRangesHandlerNode
    {
        /// <summary>
        /// Passes 0 and 100 as the handled range and marks the node as needing exactly one value.
        /// </summary>
        private IrisHandlerNode() : base(0, 100, EAddDefaultRangeType.NO_NESTED_HANDLERS, EZeroValueHandling.NORMAL, EDependencyBlockType.BY_TIMESTAMP)
        {
            this.RequireValues = ERequiresValues.ONE;
        }

        protected override IEnumerable<SupportedRanges> CheckedRanges
        {
            get
            {
                // A single checked range, 0 to 100, created as an error range.
                yield return SupportedRanges.CreateError(0, 100);
            }
        }

        protected override PropertyHandlerWorker getPropertyWorker(IDeviceProperty prop)
        {
            // Only IrisProperty gets the numeric worker; any other property yields null.
            if (prop is IrisProperty)
                return handleNumericValue;

            else
                return null;
        }

        private IrisProperty irisProperty;

        protected override List<PropertyDependencyBag> PropHandleProperties
        {
            get
            {
                // The property is created once for ParentBeam and then reused. Each read still
                // returns a new list with fresh dependencies from getDependencies.
                if (this.irisProperty == null)
                {
                    this.irisProperty = new IrisProperty(this.ParentBeam);
                }
                var ret = new List<PropertyDependencyBag>();
                ret.Add(new PropertyDependencyBag(this.irisProperty, getDependencies()));
                return ret;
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

        protected override IDeviceProperty SingleHandleProperty
        {
            get
            {
                // Stays null until PropHandleProperties has been read once.
                return irisProperty;
            }
        }
    }
}
