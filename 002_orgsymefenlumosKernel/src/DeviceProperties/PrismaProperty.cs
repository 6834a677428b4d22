/*
 * Beam property over a device effect type that reports "PrismaProperty" as its property name.
 * Unlike its sibling beam properties, it sets no Name and keeps the inherited property type.
 */
using LumosLIB.Kernel;
using org.symefen.lumos.Kernel.Devices;
using org.symefen.lumos.Kernel.PropertyType;
using Assembly = System.Reflection.Assembly;

namespace org.symefen.lumos.Kernel.DeviceProperties
{
	public class PrismaProperty : AbstractDeviceProperty<DeviceEffectType>
	{
	    public PrismaProperty(IDeviceBeam parentBeam) : base(parentBeam)
        {
	    }

	    public override string PropertyName => "PrismaProperty";
	}
}
