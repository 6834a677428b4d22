/*
 * Models a beam's strobe as a property with two optional child properties, strobe type and strobe
 * duration. Each is created and registered only when its constructor flag is true.
 */
using org.symefen.lumos.Kernel.Devices;
using org.symefen.lumos.Kernel.PropertyType;

namespace org.symefen.lumos.Kernel.DeviceProperties {
    public class StrobeProperty : AbstractDeviceProperty<StrobeType> {
        /// <summary>
        /// Both flags default to false, so a call with only the beam builds a strobe with no
        /// sub-properties.
        /// </summary>
        public StrobeProperty(IDeviceBeam parentBeam, bool addStrobeType = false, bool addStrobeDuration = false) : base(parentBeam) {
            Name = "Strobe";
            if (addStrobeType)
            {
                StrobeType = new StrobeTypeProperty(this);
                addSubProperty(StrobeType);
            }
            if (addStrobeDuration)
            {
                StrobeDuration = new StrobeDurationProperty(this);
                addSubProperty(StrobeDuration);
            }
        }

        public override EPropertyType PropertyType => EPropertyType.STROBE;
        public override string PropertyName => "StrobeProperty";
        /// <summary>
        /// This field and StrobeDuration stay null unless their constructor flag was set, so
        /// callers must check them before use.
        /// </summary>
        public readonly StrobeTypeProperty StrobeType;
        public readonly StrobeDurationProperty StrobeDuration;
    }
}
