/*
 * Beam rotation property over a double speed value. It is named "Rotation" and reports
 * "RotationProperty" with the rotation property type.
 */
using org.symefen.lumos.Kernel.Devices;
using org.symefen.lumos.Kernel.PropertyType;

namespace org.symefen.lumos.Kernel.DeviceProperties
{
    public class RotationProperty : AbstractDeviceProperty<SpeedType<double>>
    {
        public RotationProperty(IDeviceBeam parentBeam, bool hastype) : base(parentBeam)
        {

            this.Name = "Rotation";
            // The rotation-type sub-property exists only when hastype is true.
            if (hastype)
            {
                RotationTypeSubProperty rstp = new RotationTypeSubProperty(this);
                this.addSubProperty(rstp);
            }
        }

        public override EPropertyType PropertyType => EPropertyType.RotationProperty;
        public override string PropertyName => "RotationProperty";

    }
}
