/*
 * Exposes a pan/tilt speed as a generic numeric raw property whose values span 0 to 100. The base
 * range handler is set up with those bounds, empty default ranges, normal zero handling and
 * timestamp dependency blocking, and exactly one range is required. Numeric values are processed
 * by the inherited handleNumericValue.
 */
using System.Collections.Generic;
using LumosLIB.Kernel.Log;
using org.symefen.lumos.Kernel.DeviceProperties;
using org.symefen.lumos.Kernel.PropertyType;

namespace org.symefen.lumos.Kernel.HAL.Handler.Position
{
    internal sealed class PTSpeedHandlerNode : AbstractRangesHandlerNode
    {
        private PTSpeedHandlerNode()
            : base(0, 100, AbstractRangesHandlerNode.EAddDefaultRangeType.ALL_EMPTY, EZeroValueHandling.NORMAL,
                   EDependencyBlockType.BY_TIMESTAMP)
        {
            this.RequireValues = ERequiresValues.ONE_RANGE;
        }

        protected override IEnumerable<SupportedRanges> CheckedRanges
        {
            get
            {
                // A single 0–100 range is checked and reported as an error range.
                yield return SupportedRanges.CreateError(0, 100);
            }
        }

        protected override IPropertyType getPropTypeInstance(IDeviceProperty prop)
        {
            var minVal = this.MinValue;
            var maxVal = this.MaxValue;
            // The type's bounds follow the handler's MinValue and MaxValue, and the maximum is
            // passed again as the third argument.
            return new RawType(minVal, maxVal, maxVal);
        }

        protected override PropertyHandlerWorker getPropertyWorker(IDeviceProperty prop)
        {
            if (prop is RawProperty)
                return this.handleNumericValue;
            return null;
        }

        #region init

        private RawProperty speedProperty;

        protected override List<PropertyDependencyBag> PropHandleProperties
        {
            get
            {
                // Built lazily on the first read and then reused, so repeated reads return bags
                // for the same property.
                if (this.speedProperty == null)
                {
                    this.speedProperty = new RawProperty(this.ParentBeam, "P/T-Speed", EPropertyType.GENERIC_NUMERAL, false);
                }

                List<PropertyDependencyBag> ret = new List<PropertyDependencyBag>();
                ret.Add(new PropertyDependencyBag(this.speedProperty, this.getDependencies()));
                return ret;
            }
        }

        protected override IDeviceProperty SingleHandleProperty
        {
            get
            {
                return this.speedProperty;
            }
        }
        #endregion
    }
}
