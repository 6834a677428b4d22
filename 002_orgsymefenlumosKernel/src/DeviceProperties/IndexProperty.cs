/*
 * A beam-level property with IntensityType<double> values, shown as "Index" and reported as
 * EPropertyType.Index.
 */
using org.symefen.lumos.Kernel.Devices;
using org.symefen.lumos.Kernel.PropertyType;
using LumosLIB.Tools;

namespace org.symefen.lumos.Kernel.DeviceProperties
{
    public class IndexProperty : AbstractDeviceProperty<IntensityType<double>>
    {
        public IndexProperty(IDeviceBeam parentBeam) : base(parentBeam)
        {
            Name = "Index";
        }

        #region Overrides of DeviceProperty

        public override EPropertyType PropertyType
        {
            get { return EPropertyType.Index; }
        }

        public override string PropertyName
        {
            // This fixed string is the first path segment that FindPropertyByPropertyName matches.
            get { return "IndexProperty"; }
        }

        #endregion
    }
}
