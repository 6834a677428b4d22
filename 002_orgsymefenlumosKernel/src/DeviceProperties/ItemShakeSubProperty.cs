/*
 * A wheel sub-property for item shake that takes its property type from the caller after
 * construction, holding it in a WriteOnce field.
 */
using System;
using LumosLIB.Tools;

namespace org.symefen.lumos.Kernel.DeviceProperties {
    public class ItemShakeSubProperty : AbstractWheelSubProperty {
        public ItemShakeSubProperty(IDeviceProperty parentProperty, string name, int wheel, bool hidden) : base(parentProperty, name, wheel, hidden) {
            Name = name;
        }

        /// <summary>
        /// Reads the type through WriteOnce's implicit conversion, so it reflects the value passed
        /// to SetPropertyType.
        /// </summary>
        public override EPropertyType PropertyType => _type;

        private readonly WriteOnce<EPropertyType> _type = new WriteOnce<EPropertyType>("Type", true);
        public void SetPropertyType(EPropertyType type) {
            _type.Value = type;
        }

    }
}
