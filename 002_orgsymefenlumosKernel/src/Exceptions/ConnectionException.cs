using System;
using System.Runtime.Remoting;

namespace org.symefen.lumos.Kernel.Exceptions {
    /// <summary>
    /// Thrown when a connection to a remote host can't be opened.
    /// </summary>
    [Serializable]
    public class ConnectionException : RemotingException {
        public ConnectionException(string message) : base(message) {
        }

        public string RemoteHost { get; set; }

        /// <summary>
        /// The errors of every host tried, when several were.
        /// </summary>
        public Exception[] InnerExceptions { get; set; }
    }
}
