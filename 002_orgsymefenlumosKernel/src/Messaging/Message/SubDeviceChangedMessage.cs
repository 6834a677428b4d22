using System;

namespace org.symefen.lumos.Kernel.Messaging.Message {
    /// <summary>
    /// A sub device of a device was added, removed or changed.
    /// </summary>
    [Serializable]
    public class SubDeviceChangedMessage : DeviceChangedMessage {
        public SubDeviceChangedMessage(string subDeviceID, string parentDeviceID, EChangeType type) : base(subDeviceID, type) {
            ParentDeviceID = parentDeviceID;
        }

        public string ParentDeviceID { get; private set; }
    }
}
