/*
 * Models a beam's dimmer as an intensity property that can hide the beam, supports mixer mode and
 * is kept out of auto-prepare. Only a value equal to zero counts as hiding the beam.
 */
using org.symefen.lumos.Kernel.Devices;
using org.symefen.lumos.Kernel.PropertyType;
using org.symefen.lumos.Kernel.PropertyValue;

namespace org.symefen.lumos.Kernel.DeviceProperties {
    public class DimmerProperty : AbstractDeviceProperty<IntensityType<double>> {
        public DimmerProperty(IDeviceBeam parentBeam) : base(parentBeam) {
            Name = "Dimmer";
        }

        public override EPropertyType PropertyType => EPropertyType.DIMMER;
        public override string PropertyName => "DimmerProperty";
        public override bool CanHideBeam => true;
        protected override bool HasMixerMode => true;
        /// <summary>
        /// Compares the stored value against a boxed double 0d, so any other intensity leaves the
        /// beam visible.
        /// </summary>
        protected override bool IsHideValueInternal(PropertyValue<IntensityType<double>> value) {
            return Equals(value.Value, 0d);
        }

        // Blacklist dimmer property from auto-prepare
        protected override bool AutoprepareAllowed => false;
    }
}
