/*
 * A "Duration" sub-property that only a StrobeProperty may own. It reports
 * EPropertyType.StrobeDuration and the fixed internal name "StrobeDurationProperty".
 */
using System;
using org.symefen.lumos.Kernel.Devices;
using org.symefen.lumos.Kernel.PropertyType;

namespace org.symefen.lumos.Kernel.DeviceProperties
{
    public class StrobeDurationProperty : AbstractSubProperty
    {
        public StrobeDurationProperty(IDeviceProperty parentProperty)
            : base(parentProperty)
        {
            // Any other parent is rejected with ArgumentException.
            if (!parentProperty.IsInstanceOf<StrobeProperty>()) throw new ArgumentException("ParentProperty is no StrobeProperty", "parentProperty");
            Name = "Duration";
        }

        #region overrides of DeviceProperty

        public override EPropertyType PropertyType
		{
            get { return EPropertyType.StrobeDuration; }
        }

        public override string PropertyName
        {
            // A fixed name, not derived from the parent, so a path reaches it as
            // "<parent>#StrobeDurationProperty".
            get { return "StrobeDurationProperty"; }
        }

        #endregion overrides of DeviceProperty
    } 
}
