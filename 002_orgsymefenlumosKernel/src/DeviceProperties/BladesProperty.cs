/*
 * Beam blades property using BladeType values and reporting BLADES, with a constant PropertyName
 * kept apart from the display Name.
 */
using org.symefen.lumos.Kernel.Devices;
using org.symefen.lumos.Kernel.PropertyType;

namespace org.symefen.lumos.Kernel.DeviceProperties {
	public class BladesProperty : AbstractDeviceProperty<BladeType> {

		public BladesProperty(IDeviceBeam beam) : base(beam) {
			this.Name = "Blades";
		}

		public override EPropertyType PropertyType {
			get { return EPropertyType.BLADES; }
		}

		public override string PropertyName {
			get { return "BladeProperty"; }
		}
	}
}
