/*
 * A beam-level property with RadixType values, shown as "Radix" and reported as
 * EPropertyType.Radix.
 */
using org.symefen.lumos.Kernel.Devices;
using org.symefen.lumos.Kernel.PropertyType;
using LumosLIB.Tools;

namespace org.symefen.lumos.Kernel.DeviceProperties
{
    public class RadixProperty : AbstractDeviceProperty<RadixType>
    {
        public RadixProperty(IDeviceBeam parentBeam) : base(parentBeam)
        {
            Name = "Radix";
        }

        #region Overrides of DeviceProperty

        public override EPropertyType PropertyType
        {
            get { return EPropertyType.Radix; }
        }

        public override string PropertyName
        {
            // This fixed string is the first path segment that FindPropertyByPropertyName matches.
            get { return "RadixProperty"; }
        }

        #endregion
    }
}
