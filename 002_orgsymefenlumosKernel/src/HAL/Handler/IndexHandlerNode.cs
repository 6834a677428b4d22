/*
 * Nested handler that exposes a single IndexProperty over a numeric range from -180 to 180. It
 * handles values through the inherited handleNumericValue path and reports its type as double. The
 * property is created on the first read of PropHandleProperties, and that same instance is what
 * SingleHandleProperty returns.
 */
using System.Collections.Generic;
using org.symefen.lumos.Kernel.DeviceProperties;
using org.symefen.lumos.Kernel.PropertyType;

namespace org.symefen.lumos.Kernel.HAL.Handler
{
    internal sealed class IndexHandlerNode : AbstractRangesHandlerNode
    {
        private IndexProperty indexProperty;

        private IndexHandlerNode()
            : base(-180, 180, EAddDefaultRangeType.NO_NESTED_HANDLERS, EZeroValueHandling.NORMAL, EDependencyBlockType.BY_TIMESTAMP)
        {
            // Both flags are combined, so this node requires one value and a set range.
            RequireValues = ERequiresValues.ONE | ERequiresValues.RANGE_SET;
        }

        protected override IEnumerable<SupportedRanges> CheckedRanges
        {
            // Declares no checked ranges, so the sequence is always empty.
            get { yield break; }
        }

        protected override PropertyHandlerWorker getPropertyWorker(IDeviceProperty prop)
        {
            if (prop is IndexProperty)
                return handleNumericValue;
            return null;
        }

        protected override List<PropertyDependencyBag> PropHandleProperties
        {
            get
            {
                // Created once on first access. SingleHandleProperty returns null until this
                // getter has run.
                if (indexProperty == null)
                {
                    indexProperty = new IndexProperty(ParentBeam);
                }

                var dependencyBags = new List<PropertyDependencyBag>();
                // Each call builds a new bag list around the same property, with the node's
                // current dependencies.
                dependencyBags.Add(new PropertyDependencyBag(indexProperty, getDependencies()));
                return dependencyBags;
            }
        }

        protected override IPropertyType getPropTypeInstance(IDeviceProperty prop)
        {
            return getTypeInstance<double>();
        }

        protected override IDeviceProperty SingleHandleProperty
        {
            get { return indexProperty; }
        }
    }
}
