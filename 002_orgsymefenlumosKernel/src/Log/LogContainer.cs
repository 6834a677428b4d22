using System;
using System.Diagnostics;

namespace org.symefen.lumos.Kernel.Log {
    /// <summary>
    /// A log entry or user notification as sent to the GUI.
    /// </summary>
    [Serializable]
    public struct LogContainer {
        public string Message;
        /// <summary>
        /// The values of a message that is a format.
        /// </summary>
        public string[] Parameters;
        public string Logger;
        public string Category;
        public EventLogEntryType Level;
        /// <summary>
        /// True for entries below Info.
        /// </summary>
        public bool Debug;
        public DateTime Timestamp;
        public string System;

        public override string ToString() {
            return Timestamp + " " + Level + " " + Logger + ": " + Message;
        }
    }
}
