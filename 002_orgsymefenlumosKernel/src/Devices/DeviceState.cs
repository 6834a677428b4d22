using System;
using org.symefen.lumos.Kernel.DeviceProperties;

namespace org.symefen.lumos.Kernel.Devices
{
    /// <summary>
    /// The state of a device's property within a group's state: the device's own value and the
    /// group (and group property) it was reached through.
    /// </summary>
    [Serializable]
    public class DeviceState : DeviceOrGroupState
    {
        public DeviceState(string deviceID, string deviceName, string propertyID, string propertyName, EPropertyType propertyType,
            string entryID, object value, string groupID, string groupPropertyID, string groupName, bool savedTag)
            : base(deviceID, deviceName, propertyID, propertyName, propertyType, entryID, value, savedTag)
        {
            GroupID = groupID;
            GroupPropertyID = groupPropertyID;
            GroupName = groupName;
        }

        public string GroupID { get; private set; }

        public string GroupPropertyID { get; private set; }

        public string GroupName { get; private set; }
    }
}
