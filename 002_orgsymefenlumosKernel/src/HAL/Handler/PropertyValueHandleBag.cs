/*
 * Packs a device property, a value, a handler name and dependency names into one read-only record
 * with value equality. Two bags are equal when their dependencies match by
 * LumosTools.EqualsContent and their property ID, value and handler name match. The hash uses the
 * same fields except the dependencies.
 */
using System.Collections.Generic;
using LumosLIB.Tools;
using org.symefen.lumos.Kernel.DeviceProperties;
using org.symefen.lumos.Kernel.DeviceProperties.Base;

namespace org.symefen.lumos.Kernel.HAL.Handler
{
    public sealed class PropertyValueHandleBag : System.IEquatable<PropertyValueHandleBag>
    {
        public readonly IEnumerable<string> Dependencys;
        public readonly IDevicePropertyBase Property;
        public readonly object Value;
        public readonly string HandlerName;
        public PropertyValueHandleBag(IDevicePropertyBase prop, object value, string handler,IEnumerable<string> dep)
        {
            Dependencys = dep;
            Property = prop;
            Value = value;
            HandlerName = handler;
        }


        public override bool Equals(object obj)
        {
            // An argument that is not a bag becomes null through the cast, so the result is false.
            return Equals(obj as PropertyValueHandleBag);
        }

        public override int GetHashCode()
        {
            // unchecked lets the multiply-add wrap on overflow instead of throwing.
            unchecked
            {
                // Leaving the dependencies out of the hash stays consistent with Equals, because
                // equal bags still share property ID, value and handler name.
                int hash = 17;
                // Property must not be null, since its ID is read here and in Equals.
                hash = hash * 31 + Hash(Property.ID);
                hash = hash * 31 + Hash(Value);
                hash = hash * 31 + Hash(HandlerName);
                return hash;
            }
        }

        private static int Hash(object o)
        {
            return o == null ? 0 : o.GetHashCode();
        }

        public bool Equals(PropertyValueHandleBag other)
        {
            if (other == null)
                return false;

            return LumosTools.EqualsContent(Dependencys, other.Dependencys) && Equals(Property.ID, other.Property.ID) &&
                   Equals(Value, other.Value) && Equals(HandlerName, other.HandlerName);
        }
    }
}
