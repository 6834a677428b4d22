/*
 * A wheel sub-property for an item index whose property type is not fixed by the class. The caller
 * supplies it once after construction through SetPropertyType.
 */
using System;
using LumosLIB.Tools;

namespace org.symefen.lumos.Kernel.DeviceProperties {
    public class ItemIndexSubProperty : AbstractWheelSubProperty {
        public ItemIndexSubProperty(IDeviceProperty parentProperty, string name, int wheel, bool hidden) : base(parentProperty, name, wheel, hidden) {
            Name = name;
        }

        /// <summary>
        /// The WriteOnce field converts implicitly to EPropertyType, so this returns whatever
        /// SetPropertyType stored.
        /// </summary>
        public override EPropertyType PropertyType => _type;

        private readonly WriteOnce<EPropertyType> _type = new WriteOnce<EPropertyType>("Type", true);
        public void SetPropertyType(EPropertyType type) {
            _type.Value = type;
        }
    }
}
