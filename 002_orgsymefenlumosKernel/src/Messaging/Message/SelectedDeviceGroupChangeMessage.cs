using System;

namespace org.symefen.lumos.Kernel.Messaging.Message {
    /// <summary>
    /// The device group selected in a session was set (NEW) or removed.
    /// </summary>
    [Serializable]
    public class SelectedDeviceGroupChangeMessage : AbstractChangedMessage {
        public SelectedDeviceGroupChangeMessage(string sessionName, string deviceGroupID, EChangeType type) : base(type) {
            SessionName = sessionName;
            DeviceGroupID = deviceGroupID;
        }

        public string SessionName { get; private set; }
        public string DeviceGroupID { get; private set; }
    }
}
