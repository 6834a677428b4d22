/*
 * A beam-level property that holds KelvinType values, shown as "Color Temperature" and reported as
 * EPropertyType.Colortemp.
 */
using org.symefen.lumos.Kernel.Devices;
using org.symefen.lumos.Kernel.PropertyType;
using LumosLIB.Tools;

namespace org.symefen.lumos.Kernel.DeviceProperties
{
    public class ColortempProperty : AbstractDeviceProperty<KelvinType>
    {
        public ColortempProperty(IDeviceBeam parentBeam) : base(parentBeam)
        {
            Name = "Color Temperature";
        }

        #region Overrides of DeviceProperty

        public override EPropertyType PropertyType
        {
            get { return EPropertyType.Colortemp; }
        }

        /// <summary>
        /// This fixed string is what FindPropertyByPropertyName matches. FindPropertyByNameID
        /// matches the Name set in the constructor instead.
        /// </summary>
        public override string PropertyName
        {
            get { return "ColortempProperty"; }
        }

        #endregion
    }
}
