/*
 * Value-type key made of a device property ID and a numeric value ID; two keys are equal only when
 * both parts match, and ToString joins the parts with '#'.
 */
using org.symefen.lumos.Kernel.DeviceProperties;

namespace org.symefen.lumos.Kernel.PropertyValue
{
    public struct PropertyValueID
    {
        public readonly DevicePropertyID PropertyID;
        public readonly long ValueID;

        public PropertyValueID(DevicePropertyID devPropId, long id)
        {
            PropertyID = devPropId;
            ValueID = id;
        }
        public override string ToString()
        {
            return PropertyID.ToString() + "#" + ValueID;
        }

        public override bool Equals(object obj)
        {
            if(obj is PropertyValueID)
            {
                PropertyValueID id = (PropertyValueID)obj;
                return id.PropertyID.Equals(PropertyID) && id.ValueID == ValueID;
            }
            else
            {
                return false;
            }
        }

        public override int GetHashCode()
        {
            // The hash adds the property hash to 17 times the value hash; the int product wraps on
            // overflow in the default unchecked context.
            return PropertyID.GetHashCode() + (17 * ValueID.GetHashCode());
        }
    }
}
