/*
 * Named multiuse device property whose only addition to the base is fixing its value type to a
 * string enumeration.
 */
using LumosLIB.Kernel;
using org.symefen.lumos.Kernel.Devices;
using org.symefen.lumos.Kernel.PropertyType;

namespace org.symefen.lumos.Kernel.DeviceProperties
{
    public class RawStepProperty : AbstractMultiuseDeviceProperty<StringEnumType>
    {
        public RawStepProperty(IDeviceBeam parentBeam, string name) : base(parentBeam, name)
        {
        }
    }
}
