using System;

namespace org.symefen.lumos.Kernel.Messaging.Message {
    /// <summary>
    /// An executor page was added, removed or changed.
    /// </summary>
    [Serializable]
    public class ExecutorPageChangedMessage : AbstractChangedMessage {
        public ExecutorPageChangedMessage(string executorPageID, EChangeType type) : base(type) {
            ExecutorPageID = executorPageID;
        }

        public string ExecutorPageID { get; private set; }
    }
}
