using System;

namespace org.symefen.lumos.Kernel.Messaging.Message {
    /// <summary>
    /// The executor page selected in a session changed or was removed.
    /// </summary>
    [Serializable]
    public class SelectedExecutorPageChangeMessage : AbstractChangedMessage {
        public SelectedExecutorPageChangeMessage(string sessionName, string executorPageID, EChangeType type) : base(type) {
            SessionName = sessionName;
            ExecutorPageID = executorPageID;
        }

        public string SessionName { get; private set; }
        public string ExecutorPageID { get; private set; }
    }
}
