using System;

namespace org.symefen.lumos.Kernel.Messaging.Message {
    /// <summary>
    /// A timecode was added, removed or changed.
    /// </summary>
    [Serializable]
    public class TimecodeChangedMessage : AbstractChangedMessage {
        public TimecodeChangedMessage(string timecodeID, EChangeType type) : base(type) {
            TimecodeID = timecodeID;
        }

        public string TimecodeID { get; private set; }
    }
}
