/*
 * Models a beam's position as a property that owns two child properties, pan and tilt. Both are
 * created and registered in the constructor and exposed as read-only fields.
 */
using org.symefen.lumos.Kernel.Devices;
using org.symefen.lumos.Kernel.PropertyType;

namespace org.symefen.lumos.Kernel.DeviceProperties {
    public class PositionProperty : AbstractDeviceProperty<PositionType> {
        public PositionProperty(IDeviceBeam parentBeam) : base(parentBeam) {
            Name = "Position";

            // Pan and tilt share the PanTiltProperty class and differ only in the EPropertyType
            // they receive.
            Pan = new PanTiltProperty(this, EPropertyType.PAN);
            Tilt = new PanTiltProperty(this, EPropertyType.TILT);

            // Registers both children with the base class, and the public fields point at these
            // same objects.
            addSubProperties(Pan, Tilt);
        }

        public override EPropertyType PropertyType => EPropertyType.POSITION;
        public override string PropertyName => "PositionProperty";
        public readonly PanTiltProperty Pan;
        public readonly PanTiltProperty Tilt;

    }
}
