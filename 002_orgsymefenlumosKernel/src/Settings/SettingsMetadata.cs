/*
 * Describes a registered setting. All constructors end in the last one, which normalizes its input
 * so that neither Categories nor EnumValues is ever null. Min and Max are the only members that
 * can be set after construction.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace org.symefen.lumos.Kernel.Settings {
    /// <summary>
    /// Describes a registered setting: its path (key), where and how it is shown, and the values
    /// allowed.
    /// </summary>
    [Serializable]
    public class SettingsMetadata {
        /// <summary>
        /// The overloads without a description pass an empty string, not null.
        /// </summary>
        public SettingsMetadata(ESettingsRegisterType registerType, string group, string displayName, string path)
            : this(registerType, group, (IEnumerable<string>)null, displayName, path, string.Empty) {
        }

        /// <summary>
        /// The cast on null selects the categories overload. Without it, the call could also bind
        /// to this description overload with its arguments shifted by one.
        /// </summary>
        public SettingsMetadata(ESettingsRegisterType registerType, string group, string displayName, string path, string description,
            params string[] enumValues)
            : this(registerType, group, (IEnumerable<string>)null, displayName, path, description, enumValues) {
        }

        public SettingsMetadata(ESettingsRegisterType registerType, string group, IEnumerable<string> categories, string displayName, string path)
            : this(registerType, group, categories, displayName, path, string.Empty) {
        }

        public SettingsMetadata(ESettingsRegisterType registerType, string group, IEnumerable<string> categories, string displayName, string path,
            string description, params string[] enumValues) {
            RegisterType = registerType;
            Group = group;
            // Null categories become an empty array.
            Categories = (categories ?? Enumerable.Empty<string>()).ToArray();
            DisplayName = displayName;
            Path = path;
            Description = description;
            // Null entries are dropped, e.g. {"A", null, "B"} becomes {"A", "B"}.
            EnumValues = enumValues == null ? new string[0] : enumValues.Where(c => c != null).ToArray();
        }

        public ESettingsRegisterType RegisterType { get; private set; }
        public string Group { get; private set; }
        public string[] Categories { get; private set; }
        public string DisplayName { get; private set; }
        public string Path { get; private set; }
        public string Description { get; private set; }
        /// <summary>
        /// The allowed values of a choice; empty for free values.
        /// </summary>
        public string[] EnumValues { get; private set; }
        public double? Min { get; set; }
        public double? Max { get; set; }

        /// <summary>
        /// Returns the path, so string formatting shows the setting's key.
        /// </summary>
        public override string ToString() {
            return Path;
        }
    }
}
