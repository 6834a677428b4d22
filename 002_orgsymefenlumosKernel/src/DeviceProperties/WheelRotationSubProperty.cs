/*
 * A wheel sub-property whose type is fixed to WHEEL_ROTATION, unlike sub-properties that receive
 * their type after construction.
 */
namespace org.symefen.lumos.Kernel.DeviceProperties {
    public class WheelRotationSubProperty : AbstractWheelSubProperty {
        public WheelRotationSubProperty(IDeviceProperty parentProperty, string name, int wheel, bool hidden) : base(parentProperty, name, wheel, hidden) {
            Name = name;
        }

        public override EPropertyType PropertyType => EPropertyType.WHEEL_ROTATION;
    }
}
