/*
 * Exposes a beam's focus as a single 0 to 100 intensity property, handled as an ordinary numeric
 * ranges value. The device definition must give exactly one value, and every range is checked
 * against 0..100. The focus property is created on first read of PropHandleProperties and cached,
 * so SingleHandleProperty stays null until then.
 */
namespace org.symefen.lumos.Kernel.HAL.Handler.Beam
{
    using System.Collections.Generic;
    using org.symefen.lumos.Kernel.DeviceProperties;
    using org.symefen.lumos.Kernel.PropertyType;
    using LumosLIB.Kernel.Log;
    using log4net;

    internal sealed class FocusHandlerNode : AbstractRangesHandlerNode
    {
        private FocusProperty focusProperty;

        private FocusHandlerNode()
            : base(0, 100, EAddDefaultRangeType.NO_NESTED_HANDLERS, EZeroValueHandling.NORMAL, EDependencyBlockType.BY_TIMESTAMP)
        {
            // Exactly one value must be defined for focus.
            RequireValues = ERequiresValues.ONE;
        }

        protected override IEnumerable<SupportedRanges> CheckedRanges
        {
            get { yield return SupportedRanges.CreateError(0, 100); }
        }

        protected override PropertyHandlerWorker getPropertyWorker(IDeviceProperty prop)
        {
            // Only the focus property gets a worker; any other property is not handled here.
            if (prop is FocusProperty) return handleNumericValue;
            return null;
        }

        protected override List<PropertyDependencyBag> PropHandleProperties
        {
            get
            {
                if (focusProperty == null)
                {
                    focusProperty = new FocusProperty(ParentBeam);
                }
                List<PropertyDependencyBag> bags = new List<PropertyDependencyBag>();
                bags.Add(new PropertyDependencyBag(focusProperty, getDependencies()));
                return bags;
            }
        }


        protected override IPropertyType getPropTypeInstance(IDeviceProperty prop)
        {
            // The type spans the handler's MinValue to MaxValue and starts at the parsed default
            // when one was given.
            var prTy = new IntensityType<double>(MinValue, MaxValue);

            if (DefaultVal.HasValue) prTy.DoubleValue = (double)DefaultVal.Value;

            return prTy;
        }

        protected override IDeviceProperty SingleHandleProperty
        {
            get
            {
                return focusProperty;
            }
        }
    }
}
