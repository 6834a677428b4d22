using System;

namespace org.symefen.lumos.Kernel.Exceptions {
    /// <summary>
    /// Thrown when a value can't be converted to the asked type.
    /// </summary>
    [Serializable]
    public class UnsupportedConvertionException : Exception {
        public UnsupportedConvertionException() {
        }

        public UnsupportedConvertionException(string message) : base(message) {
        }

        public UnsupportedConvertionException(string message, Exception innerException) : base(message, innerException) {
        }
    }
}
