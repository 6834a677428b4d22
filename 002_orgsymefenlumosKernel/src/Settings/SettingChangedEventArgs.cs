/*
 * Carries one setting change to SettingChanged handlers: where the setting is stored, its path,
 * its new value and whether the path was registered. All of these are fixed when the object is
 * constructed.
 */
using System;

namespace org.symefen.lumos.Kernel.Settings {
    /// <summary>
    /// Tells which setting got which value.
    /// </summary>
    [Serializable]
    public class SettingChangedEventArgs : EventArgs {
        public SettingChangedEventArgs(ESettingsType type, string settingsPath, object newValue, bool isRegistered) {
            Type = type;
            SettingsPath = settingsPath;
            NewValue = newValue;
            IsRegistered = isRegistered;
        }

        public ESettingsType Type { get; private set; }
        public string SettingsPath { get; private set; }

        /// <summary>
        /// The same text as SettingsPath, for handlers that read a property name.
        /// </summary>
        public string PropertyName {
            get { return SettingsPath; }
        }

        public object NewValue { get; private set; }
        public bool IsRegistered { get; private set; }
    }
}
