namespace org.symefen.lumos.Kernel.Messaging.Message {
    /// <summary>
    /// Which sessions a message is sent to.
    /// </summary>
    public enum EMessageTransportType {
        /// <summary>
        /// Every session.
        /// </summary>
        BROADCAST,
        /// <summary>
        /// Every session except the listed ones.
        /// </summary>
        EXCLUDING,
        /// <summary>
        /// Only the listed sessions.
        /// </summary>
        DEDICATED,
        LIST = DEDICATED,
        /// <summary>
        /// No session, only listeners in the kernel.
        /// </summary>
        LOCAL
    }
}
