/*
 * Beam-level zoom property holding a double intensity value. It is named "Zoom" while reporting
 * "ZoomProperty" as its property name and the zoom property type.
 */
using LumosLIB.Kernel;
using org.symefen.lumos.Kernel.Devices;
using org.symefen.lumos.Kernel.PropertyType;

namespace org.symefen.lumos.Kernel.DeviceProperties
{
	public class ZoomProperty : AbstractDeviceProperty<IntensityType<double>>
    {
	    public ZoomProperty(IDeviceBeam parentBeam) : base(parentBeam)
        {
	        this.Name = "Zoom";
	    }
		public override string PropertyName => "ZoomProperty";

	    public override EPropertyType PropertyType => EPropertyType.ZoomProperty;
	}
}
