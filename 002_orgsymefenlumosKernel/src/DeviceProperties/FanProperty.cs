/*
 * A beam-level fan property with SwitchedIntensityType values, shown as "Fan" and reported as
 * EPropertyType.Fan.
 */
using org.symefen.lumos.Kernel.Devices;
using org.symefen.lumos.Kernel.PropertyType;
using LumosLIB.Tools;

namespace org.symefen.lumos.Kernel.DeviceProperties
{
    public class FanProperty : AbstractDeviceProperty<SwitchedIntensityType>
    {
        public FanProperty(IDeviceBeam beam)
            : base(beam)
        {
            Name = "Fan";
        }

        #region overrides of DeviceProperty

        public override EPropertyType PropertyType
        {
            get { return EPropertyType.Fan; }
        }

        /// <summary>
        /// This fixed string is the first path segment that FindPropertyByPropertyName matches.
        /// </summary>
        public override string PropertyName
        {
            get { return "FanProperty"; }
        }

        #endregion overrides of DeviceProperty
    }
}
