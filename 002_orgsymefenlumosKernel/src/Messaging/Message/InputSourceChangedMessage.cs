using System;

namespace org.symefen.lumos.Kernel.Messaging.Message {
    /// <summary>
    /// An input source was registered or deregistered.
    /// </summary>
    [Serializable]
    public class InputSourceChangedMessage : AbstractChangedMessage {
        public InputSourceChangedMessage(string sourceID, EChangeType type) : base(type) {
            SourceID = sourceID;
        }

        public string SourceID { get; private set; }
    }
}
