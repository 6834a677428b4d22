namespace org.symefen.lumos.Kernel.Settings {
    /// <summary>
    /// Where a setting is stored: for the application or for the loaded project. The other names
    /// stand for the application settings.
    /// </summary>
    public enum ESettingsType {
        APPLICATION,
        application = APPLICATION,
        APPLICATION_SETTING = APPLICATION,
        Kernel = APPLICATION,
        Global = APPLICATION,
        GLOBAL = APPLICATION,
        GLOBAL_USER = APPLICATION,
        LOCAL = APPLICATION,
        USER = APPLICATION,
        BY_USER = APPLICATION,
        SYSTEM = APPLICATION,
        SOFTWARE_SETTINGS = APPLICATION,
        SettingsWellKnown = APPLICATION,
        PersistentSettings = APPLICATION,
        Storage = APPLICATION,
        VALUE = APPLICATION,
        NORMAL = APPLICATION,
        View = APPLICATION,
        PROJECT
    }
}
