using System;

namespace org.symefen.lumos.Kernel.Exceptions {
    /// <summary>
    /// Thrown when a value has not the type that is expected.
    /// </summary>
    [Serializable]
    public class WrongValueTypeException : Exception {
        public WrongValueTypeException(string message) : base(message) {
        }

        public WrongValueTypeException(string message, object value)
            : base(message + " (" + (value == null ? "null" : value.GetType().Name + ": " + value) + ")") {
            Value = value;
        }

        /// <summary>
        /// The value that had the wrong type.
        /// </summary>
        public object Value { get; private set; }
    }
}
