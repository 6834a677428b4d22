using System;

namespace org.symefen.lumos.Kernel.Messaging.Message {
    /// <summary>
    /// A device group was added, removed or changed.
    /// </summary>
    [Serializable]
    public class DeviceGroupChangedMessage : AbstractChangedMessage {
        public DeviceGroupChangedMessage(string deviceGroupID, EChangeType type) : base(type) {
            DeviceGroupID = deviceGroupID;
        }

        public string DeviceGroupID { get; private set; }
    }
}
