/*
 * Beam-level iris property holding a double intensity value. It is named "Iris" while reporting
 * "IrisProperty" as its property name and the iris property type.
 */
using LumosLIB.Kernel;
using org.symefen.lumos.Kernel.Devices;
using org.symefen.lumos.Kernel.PropertyType;

namespace org.symefen.lumos.Kernel.DeviceProperties
{
	public class IrisProperty : AbstractDeviceProperty<IntensityType<double>>
    {
	    public IrisProperty(IDeviceBeam parentBeam) : base(parentBeam)
        {
	        this.Name = "Iris";
	    }
		public override string PropertyName => "IrisProperty";

	    public override EPropertyType PropertyType => EPropertyType.IrisProperty;
	}
}
