using System;

namespace org.symefen.lumos.Kernel.Exceptions {
    /// <summary>
    /// Thrown when something is registered a second time.
    /// </summary>
    [Serializable]
    public class AlreadyRegisteredException : Exception {
        public AlreadyRegisteredException() {
        }

        public AlreadyRegisteredException(string message) : base(message) {
        }

        public AlreadyRegisteredException(string message, Exception innerException) : base(message, innerException) {
        }
    }
}
