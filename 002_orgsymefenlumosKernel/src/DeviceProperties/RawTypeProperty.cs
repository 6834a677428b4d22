/*
 * A sub-property named "Type" that only a RawProperty may own. Its internal name is built from the
 * parent's.
 */
using System;
using org.symefen.lumos.Kernel.Devices;
using org.symefen.lumos.Kernel.PropertyType;

namespace org.symefen.lumos.Kernel.DeviceProperties
{
    public class RawTypeProperty : AbstractSubProperty
    {
        public RawTypeProperty(IDeviceProperty parentProperty)
            : base(parentProperty)
        {
            // Any other parent is rejected with ArgumentException before the name is set.
            if (!parentProperty.IsInstanceOf<RawProperty>()) throw new ArgumentException("ParentProperty is no RawProperty", "parentProperty");
            Name = "Type";
        }

        #region overrides of DeviceProperty

        public override string PropertyName
        {
            // Built on each read, so a parent with PropertyName "XProperty" gives "XPropertyType".
            // This is the segment a path must use to reach it.
            get { return ParentDeviceProperty.PropertyName + "Type"; }
        }

        #endregion overrides of DeviceProperty
    } 
}
