namespace org.symefen.lumos.Kernel.Settings {
    /// <summary>
    /// Reads and writes the settings of the application and of the loaded project.
    /// </summary>
    public interface ISettingsManager {
        event SettingEvent SettingChanged;

        T getSetting<T>(ESettingsType type, string path, bool projectOverrides);
        bool setSetting<T>(ESettingsType type, string path, T value);
        T getUnregisteredSetting<T>(ESettingsType type, string path, T defaultValue);
        bool setUnregisteredSetting<T>(ESettingsType type, string path, T value);
    }
}
