/*
 * Reports that a default configuration was added or removed, carrying its ID, name and settings
 * type.
 */
using System;
using org.symefen.lumos.Kernel.Settings;

namespace org.symefen.lumos.Kernel.Messaging.Message {
    /// <summary>
    /// A default configuration was added or removed.
    /// </summary>
    [Serializable]
    public class DefaultConfigurationChangedMessage : AbstractChangedMessage {
        /// <summary>
        /// The change type goes to the base class; UniqueID is not overridden, so each message
        /// keeps its own instance ID and none replaces another.
        /// </summary>
        public DefaultConfigurationChangedMessage(string configurationID, string name, ESettingsType configurationType, EChangeType type) : base(type) {
            ConfigurationID = configurationID;
            Name = name;
            ConfigurationType = configurationType;
        }

        public string ConfigurationID { get; private set; }
        public string Name { get; private set; }
        public ESettingsType ConfigurationType { get; private set; }
    }
}
