namespace org.symefen.lumos.Kernel.Settings {
    /// <summary>
    /// Raised when a setting changed.
    /// </summary>
    public delegate void SettingEvent(object sender, SettingChangedEventArgs args);
}
