/*
 * Exception for a lookup of something that is not registered, with the usual message and
 * inner-exception constructors.
 */
using System;

namespace org.symefen.lumos.Kernel.Exceptions {
    /// <summary>
    /// Thrown when something asked for is not registered.
    /// </summary>
    [Serializable]
    public class NotRegisteredException : Exception {
        public NotRegisteredException() {
        }

        public NotRegisteredException(string message) : base(message) {
        }

        public NotRegisteredException(string message, Exception innerException) : base(message, innerException) {
        }

        /// <summary>
        /// Rebuilds the exception from stored data when runtime serialization of this
        /// [Serializable] type deserializes it.
        /// </summary>
        protected NotRegisteredException(System.Runtime.Serialization.SerializationInfo info, System.Runtime.Serialization.StreamingContext context) : base(info, context) {
        }
    }
}
