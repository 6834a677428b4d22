using System;

namespace org.symefen.lumos.Kernel.Messaging.Message {
    /// <summary>
    /// A preset was added, removed or changed.
    /// </summary>
    [Serializable]
    public class PresetChangedMessage : AbstractChangedMessage {
        public PresetChangedMessage(string presetID, EChangeType type) : base(type) {
            PresetID = presetID;
        }

        public string PresetID { get; private set; }
    }
}
