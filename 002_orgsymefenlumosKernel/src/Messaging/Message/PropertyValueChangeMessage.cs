using System;

namespace org.symefen.lumos.Kernel.Messaging.Message {
    /// <summary>
    /// The output value of a device property changed; a newer value of the same property replaces
    /// a waiting one.
    /// </summary>
    [Serializable]
    public class PropertyValueChangeMessage : AbstractMessage {
        public PropertyValueChangeMessage(string deviceID, string propertyID, object value) {
            DeviceID = deviceID;
            PropertyID = propertyID;
            Value = value;
        }

        public string DeviceID { get; private set; }
        public string PropertyID { get; private set; }
        public object Value { get; private set; }

        public override string UniqueID {
            get { return DeviceID + "/" + PropertyID; }
        }
    }
}
