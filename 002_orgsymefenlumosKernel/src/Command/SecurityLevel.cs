namespace org.symefen.lumos.Kernel.Command {
    /// <summary>
    /// Security levels of commands (SecurityLevelAttribute); a session gets the commands up to its
    /// level.
    /// </summary>
    public static class SecurityLevel {
        /// <summary>
        /// Commands any connected client may use.
        /// </summary>
        public const int CLIENT = 1;
    }
}
