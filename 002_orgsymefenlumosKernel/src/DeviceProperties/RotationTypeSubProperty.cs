/*
 * A "Type" sub-property that only a RotationProperty may own. It reports
 * EPropertyType.RotationType and the fixed internal name "RotationTypeProperty".
 */
using System;
using org.symefen.lumos.Kernel.Devices;
using org.symefen.lumos.Kernel.PropertyType;

namespace org.symefen.lumos.Kernel.DeviceProperties
{
    public class RotationTypeSubProperty : AbstractSubProperty
    {
        public RotationTypeSubProperty(IDeviceProperty parentProperty)
            : base(parentProperty)
        {
            // Any other parent is rejected with ArgumentException.
            if (!parentProperty.IsInstanceOf<RotationProperty>()) throw new ArgumentException("ParentProperty is no RotationProperty", "parentProperty");
            Name = "Type";
        }

        #region overrides of DeviceProperty

        public override EPropertyType PropertyType
		{
            get { return EPropertyType.RotationType; }
        }

        public override string PropertyName
        {
            // A fixed name, not derived from the parent, so a path reaches it as
            // "<parent>#RotationTypeProperty".
            get { return "RotationTypeProperty"; }
        }

        #endregion overrides of DeviceProperty
    } 
}
