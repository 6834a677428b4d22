using System;

namespace org.symefen.lumos.Kernel.Exceptions {
    /// <summary>
    /// Thrown when a manager is used before it is initialized.
    /// </summary>
    [Serializable]
    public class NotInitializedException : Exception {
        public NotInitializedException(string message) : base(message) {
        }

        public static NotInitializedException getManagerNotInitialized(string managerName) {
            return new NotInitializedException("Manager " + managerName + " is not initialized!");
        }
    }
}
