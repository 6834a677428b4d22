using System;

namespace org.symefen.lumos.Kernel.Exceptions {
    /// <summary>
    /// Tells that an action of a kernel process ended, with the exception that ended it (if any).
    /// </summary>
    [Serializable]
    public class KernelProcessException : Exception {
        public KernelProcessException(string processName, Exception innerException)
            : base("Kernel process " + processName + " stopped.", innerException) {
            ProcessName = processName;
        }

        public string ProcessName { get; private set; }
    }
}
