using System;
using System.Linq;

namespace org.symefen.lumos.Kernel.Messaging.Message {
    /// <summary>
    /// An input sink was registered or deregistered, or got a new value (sent to the sessions that
    /// use it).
    /// </summary>
    [Serializable]
    public class InputSinkChangedMessage : AbstractChangedMessage {
        public InputSinkChangedMessage(string sinkID, EChangeType type) : base(type) {
            SinkID = sinkID;
        }

        public InputSinkChangedMessage(string sinkID, object value, string[] usingSessions) : base(EChangeType.CHANGED) {
            SinkID = sinkID;
            Value = value;
            TransportType = EMessageTransportType.DEDICATED;
            AddSessionNames(usingSessions);
        }

        public string SinkID { get; private set; }
        public object Value { get; private set; }

        public override string UniqueID {
            get { return Value == null ? base.UniqueID : SinkID; }
        }
    }
}
