using System;

namespace org.symefen.lumos.Kernel.Exceptions {
    /// <summary>
    /// Thrown when an item with an ID doesn't exist.
    /// </summary>
    [Serializable]
    public class NotExistingException : Exception {
        public NotExistingException(string id, string message) : base(message + ": " + id) {
            ID = id;
        }

        public string ID { get; private set; }
    }
}
