/*
 * Describes a setting that got a new value, as a serializable message whose four values are fixed
 * by the constructor.
 */
using System;
using org.symefen.lumos.Kernel.Settings;

namespace org.symefen.lumos.Kernel.Messaging.Message {
    /// <summary>
    /// A setting got a new value.
    /// </summary>
    [Serializable]
    public class SettingChangedMessage : AbstractMessage {
        public SettingChangedMessage(ESettingsType type, string settingsPath, object newValue, bool isRegistered) {
            Type = type;
            SettingsPath = settingsPath;
            NewValue = newValue;
            IsRegistered = isRegistered;
        }

        public ESettingsType Type { get; private set; }
        public string SettingsPath { get; private set; }
        /// <summary>
        /// Typed only as object, so a receiver casts it to the setting's own value type.
        /// </summary>
        public object NewValue { get; private set; }
        public bool IsRegistered { get; private set; }
    }
}
