using System;

namespace org.symefen.lumos.Kernel.Messaging.Message {
    /// <summary>
    /// A message identified by its UniqueID, with any data (e.g. a log entry or OSC arguments) and
    /// an optional text payload (e.g. an OSC address).
    /// </summary>
    [Serializable]
    public class GenericMessage : AbstractMessage {
        private readonly string uniqueID;

        public GenericMessage(string uniqueID) : this(uniqueID, null) {
        }

        public GenericMessage(string uniqueID, params object[] messageData) {
            this.uniqueID = uniqueID;
            MessageData = messageData;
        }

        public override string UniqueID {
            get { return uniqueID; }
        }

        public object MessageData { get; private set; }
        public string Payload { get; set; }
    }
}
