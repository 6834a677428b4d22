/*
 * Exception for work on a suspended session; it adds nothing beyond the standard empty, message
 * and message-with-inner-exception constructors.
 */
using System;

namespace org.symefen.lumos.Kernel.Exceptions {
    /// <summary>
    /// Thrown when a suspended session is used.
    /// </summary>
    [Serializable]
    public class SessionSuspendedException : Exception {
        public SessionSuspendedException() {
        }

        public SessionSuspendedException(string message) : base(message) {
        }

        public SessionSuspendedException(string message, Exception innerException) : base(message, innerException) {
        }
    }
}
