/*
 * Beam property typed as a double intensity and reporting BLADESINDEX; Name is a display label set
 * once, while PropertyName is a separate constant key.
 */
using org.symefen.lumos.Kernel.Devices;
using org.symefen.lumos.Kernel.PropertyType;

namespace org.symefen.lumos.Kernel.DeviceProperties {

	///<summary>Blades with index.</summary>
	public class BladesIndexProperty : AbstractDeviceProperty<IntensityType<double>> {

		public BladesIndexProperty(IDeviceBeam beam) : base(beam) {
			this.Name = "Bladesindex";
		}

		public override EPropertyType PropertyType {
			get { return EPropertyType.BLADESINDEX; }
		}

		public override string PropertyName {
			get { return "Bladeindex"; }
		}
	}
}
