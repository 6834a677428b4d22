using System;

namespace org.symefen.lumos.Kernel.DeviceProperties
{

    /// <summary>
    /// <para>Defines an ID for a <see cref="Base.IGUIDevicePropertyBase"/>. This structure contains the ID for the parent device and for the <see cref="Base.IDevicePropertyBase"/> itself.</para>
    /// </summary>
    public struct DevicePropertyID : IEquatable<DevicePropertyID>
    {

        /// <summary>
        /// A generic "empty" DevicePropertyID object.
        /// </summary>
        public static readonly DevicePropertyID EMPTY = new DevicePropertyID("EMPTY", "EMPTY");

        /// <summary>
        /// ID of the Device Property
        /// </summary>
        public readonly string PropertyID;
        /// <summary>
        /// ID of the Device 
        /// </summary>
        public readonly string DeviceID;

        /// <summary>
        /// the hashs
        /// </summary>
        private readonly int HashCode;

        /// <summary>
        /// Creates a new instance of a DevicePropertyID
        /// </summary>
        /// <param name="propertyID">property ID</param>
        /// <param name="deviceID">device ID</param>
        public DevicePropertyID(string propertyID, string deviceID)
        {
            if (string.IsNullOrEmpty(propertyID)) throw new NullReferenceException("propertyID can't be Null or Empty");
            if (string.IsNullOrEmpty(deviceID)) throw new NullReferenceException("deviceID can't be Null or Empty");

            PropertyID = propertyID;
            DeviceID = deviceID;

            HashCode = PropertyID.GetHashCode() + 17 * DeviceID.GetHashCode();
        }

        /// <summary>
        /// Determines if this DevicePropertyID is "empty" or not.
        /// </summary>
        public bool Empty => Equals(EMPTY) || (string.IsNullOrEmpty(PropertyID) && string.IsNullOrEmpty(DeviceID));

        /// <summary>
        /// Cast to string.
        /// </summary>
        /// <returns>Cast to string.</returns>
        public override string ToString()
        {
            return PropertyID + "#" + DeviceID;
        }

        /// <summary>
        /// Compare this object with another.
        /// </summary>
        /// <param name="obj">Other</param>
        /// <returns>True if the objects are equal</returns>
        public override bool Equals(object obj)
        {
            return obj is DevicePropertyID && Equals((DevicePropertyID)obj);
        }

        /// <summary>
        /// Compare this object with another.
        /// </summary>
        /// <param name="id">Other</param>
        /// <returns>True if the objects are equal</returns>
        public bool Equals(DevicePropertyID id)
        {
            return Equals(id.PropertyID, PropertyID) && Equals(id.DeviceID, DeviceID);
        }

        /// <summary>
        /// Get our hash.
        /// </summary>
        /// <returns>Get our hash.</returns>
        public override int GetHashCode()
        {
            return HashCode;
        }
    }
}
