/*
 * A "Type" sub-property that only a StrobeProperty may own. It reports EPropertyType.StrobeType
 * and the fixed internal name "StrobeTypeProperty".
 */
using System;
using org.symefen.lumos.Kernel.Devices;
using org.symefen.lumos.Kernel.PropertyType;

namespace org.symefen.lumos.Kernel.DeviceProperties
{
    public class StrobeTypeProperty : AbstractSubProperty
    {
        public StrobeTypeProperty(IDeviceProperty parentProperty)
            : base(parentProperty)
        {
            // Any other parent is rejected with ArgumentException.
            if (!parentProperty.IsInstanceOf<StrobeProperty>()) throw new ArgumentException("ParentProperty is no StrobeProperty", "parentProperty");
            Name = "Type";
        }

        #region overrides of DeviceProperty

        public override EPropertyType PropertyType
		{
            get { return EPropertyType.StrobeType; }
        }

        public override string PropertyName
        {
            // A fixed name, so a path reaches it as "<parent>#StrobeTypeProperty".
            get { return "StrobeTypeProperty"; }
        }

        #endregion overrides of DeviceProperty
    } 
}
