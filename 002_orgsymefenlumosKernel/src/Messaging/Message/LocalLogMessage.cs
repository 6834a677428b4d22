using System;

namespace org.symefen.lumos.Kernel.Messaging.Message {
    /// <summary>
    /// A log message that stays in the kernel's log and is not sent to the GUI.
    /// </summary>
    [Serializable]
    public class LocalLogMessage {
        public LocalLogMessage(string message) {
            Message = message;
        }

        public string Message { get; private set; }

        public override string ToString() {
            return Message;
        }
    }
}
