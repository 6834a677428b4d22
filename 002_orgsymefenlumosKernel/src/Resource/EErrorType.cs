namespace org.symefen.lumos.Kernel.Resource {
    /// <summary>
    /// The kind of an IOError or load error, from the mildest to the worst.
    /// </summary>
    public enum EErrorType {
        /// <summary>
        /// Only information, not an error.
        /// </summary>
        INFORMATION,
        NORMAL,
        OTHER,
        Unsupported,
        /// <summary>
        /// The item was dropped on purpose.
        /// </summary>
        DROPPED,
        /// <summary>
        /// The user can fix it (e.g. a project todo was created).
        /// </summary>
        USER_FIXABLE,
        WARNING,
        WARN = WARNING,
        ERROR,
        CRITICAL,
        FATAL
    }
}
