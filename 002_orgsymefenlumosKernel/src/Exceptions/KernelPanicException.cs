using System;

namespace org.symefen.lumos.Kernel.Exceptions {
    /// <summary>
    /// Thrown on a state of the kernel that must never happen.
    /// </summary>
    [Serializable]
    public class KernelPanicException : Exception {
        public KernelPanicException() {
        }

        public KernelPanicException(string message) : base(message) {
        }

        public KernelPanicException(string message, Exception innerException) : base(message, innerException) {
        }
    }
}
