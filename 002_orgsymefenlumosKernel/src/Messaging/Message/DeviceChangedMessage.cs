using System;

namespace org.symefen.lumos.Kernel.Messaging.Message {
    /// <summary>
    /// A device was added, removed or changed.
    /// </summary>
    [Serializable]
    public class DeviceChangedMessage : AbstractChangedMessage {
        public DeviceChangedMessage(string deviceID, EChangeType type) : base(type) {
            DeviceID = deviceID;
        }

        public string DeviceID { get; private set; }
    }
}
