/*
 * An exception for commands that fail while executing, with the three usual constructors and a
 * protected serialization constructor for restoring a serialized instance.
 */
using System;

namespace org.symefen.lumos.Kernel.Exceptions {
    /// <summary>
    /// Thrown when a command fails while it executes.
    /// </summary>
    [Serializable]
    public class CommandExecutionException : Exception {
        public CommandExecutionException() {
        }

        public CommandExecutionException(string message) : base(message) {
        }

        public CommandExecutionException(string message, Exception innerException) : base(message, innerException) {
        }

        /// <summary>
        /// Lets serialization rebuild the exception with the base class's saved state.
        /// </summary>
        protected CommandExecutionException(System.Runtime.Serialization.SerializationInfo info, System.Runtime.Serialization.StreamingContext context) : base(info, context) {
        }
    }
}
