/*
 * Reports a change of an executor, identified only by its ID.
 */
using System;

namespace org.symefen.lumos.Kernel.Messaging.Message {
    /// <summary>
    /// An executor was added, removed or changed.
    /// </summary>
    [Serializable]
    public class ExecutorChangedMessage : AbstractChangedMessage {
        /// <summary>
        /// With no change type given, the type is CHANGED, e.g. new ExecutorChangedMessage(id).Type
        /// is CHANGED.
        /// </summary>
        public ExecutorChangedMessage(string executorID) : this(executorID, EChangeType.CHANGED) {
        }

        public ExecutorChangedMessage(string executorID, EChangeType type) : base(type) {
            ExecutorID = executorID;
        }

        public string ExecutorID { get; private set; }
    }
}
