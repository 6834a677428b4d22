namespace org.symefen.lumos.Kernel.Settings {
    /// <summary>
    /// Default values of settings.
    /// </summary>
    public static class SettingsConst {
        /// <summary>
        /// Closing a project asks all sessions.
        /// </summary>
        public const bool PROJECT_ASK_ALL_ON_CLOSE_DEFAULT = true;
    }
}
