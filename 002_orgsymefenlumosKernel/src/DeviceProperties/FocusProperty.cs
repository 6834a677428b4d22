/*
 * Beam-level focus property holding a double intensity value. It is named "Focus" while reporting
 * "FocusProperty" as its property name and the focus property type.
 */
using LumosLIB.Kernel;
using org.symefen.lumos.Kernel.Devices;
using org.symefen.lumos.Kernel.PropertyType;

namespace org.symefen.lumos.Kernel.DeviceProperties
{
	public class FocusProperty : AbstractDeviceProperty<IntensityType<double>>
    {
	    public FocusProperty(IDeviceBeam parentBeam) : base(parentBeam)
        {
	        this.Name = "Focus";
	    }
		public override string PropertyName => "FocusProperty";

	    public override EPropertyType PropertyType => EPropertyType.FocusProperty;
	}
}
