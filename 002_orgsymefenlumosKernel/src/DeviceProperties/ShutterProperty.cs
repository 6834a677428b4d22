/*
 * Models a beam's shutter as a boolean property that can hide the beam and is excluded from
 * auto-prepare. The LumosBoolean.FALSE value is treated as hiding.
 */
using org.symefen.lumos.Kernel.Devices;
using org.symefen.lumos.Kernel.PropertyType;
using org.symefen.lumos.Kernel.PropertyValue;

namespace org.symefen.lumos.Kernel.DeviceProperties {
    public class ShutterProperty : AbstractDeviceProperty<BooleanType> {
        public ShutterProperty(IDeviceBeam parentBeam) : base(parentBeam) {
            Name = "Shutter";
        }

        public override EPropertyType PropertyType => EPropertyType.SHUTTER;
        public override string PropertyName => "ShutterProperty";
        public override bool CanHideBeam => true;
        /// <summary>
        /// Only a value equal to LumosBoolean.FALSE hides the beam, and any other value keeps it
        /// visible.
        /// </summary>
        protected override bool IsHideValueInternal(PropertyValue<BooleanType> value) {
            return Equals(value.Value, LumosBoolean.FALSE);
        }

        // Blacklist shutter property from auto-prepare
        protected override bool AutoprepareAllowed => false;
    }
}
