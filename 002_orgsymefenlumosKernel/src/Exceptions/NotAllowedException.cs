using System;
using org.symefen.lumos.Kernel.Command;

namespace org.symefen.lumos.Kernel.Exceptions {
    /// <summary>
    /// Thrown when an action is not allowed, e.g. for the security level of the user.
    /// </summary>
    [Serializable, ValidCommandException]
    public class NotAllowedException : Exception {
        public NotAllowedException() {
        }

        public NotAllowedException(string message) : base(message) {
        }

        public NotAllowedException(string message, Exception innerException) : base(message, innerException) {
        }
    }
}
