using System;

namespace org.symefen.lumos.Kernel.Exceptions {
    /// <summary>
    /// Thrown when a value is outside of its allowed range.
    /// </summary>
    [Serializable]
    public class ValueOutOfRangeException : Exception {
        public ValueOutOfRangeException() {
        }

        public ValueOutOfRangeException(string message, object value) : base(message) {
            Value = value;
        }

        /// <summary>
        /// The value that was out of range.
        /// </summary>
        public object Value { get; private set; }
    }
}
