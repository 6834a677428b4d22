namespace org.symefen.lumos.Kernel.Settings {
    /// <summary>
    /// How a registered setting is offered to the user.
    /// </summary>
    public enum ESettingsRegisterType {
        /// <summary>
        /// Shown and editable.
        /// </summary>
        COMPLETE,
        READ_ONLY,
        BOOL,
        INT,
        GLOBAL,
        ForceVisible,
        ForceHidden,
        /// <summary>
        /// Kept in the settings store only.
        /// </summary>
        Storage,
        AppSettings,
        /// <summary>
        /// A value the user saved is kept even when the registered default changes.
        /// </summary>
        DONT_OVERWRITE_SAVED_DEFAULT
    }
}
