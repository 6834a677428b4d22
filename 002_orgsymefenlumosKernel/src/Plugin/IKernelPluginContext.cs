/*
 * Context handed to kernel plugins that gives access to the command, message and GUI communication
 * services, and to settings storage with typed values.
 */
using LumosLIB.Kernel.Plugin;
using org.symefen.lumos.Kernel.Command;
using org.symefen.lumos.Kernel.Messaging;
using org.symefen.lumos.Kernel.Settings;

namespace org.symefen.lumos.Kernel.Plugin
{
    public interface IKernelPluginContext : IPluginContext
    {
        ICommandManager CommandManager { get; }

        IMessageManager MessageManager { get; }

        IGUICommunicationFactory CommunicationFactory { get; }

        /// <summary>
        /// Save overloads exist for string, int, double, bool and string array values, each stored
        /// under a settings type and a key, and each returns a bool result.
        /// </summary>
        bool saveSetting(ESettingsType type, string key, string value);

        bool saveSetting(ESettingsType type, string key, int value);

        bool saveSetting(ESettingsType type, string key, double value);

        bool saveSetting(ESettingsType type, string key, bool value);

        bool saveSetting(ESettingsType type, string key, string[] value);

        /// <summary>
        /// The type of the default value picks the load overload and sets the return type, so a
        /// value has to be read back with the same type it was saved with.
        /// </summary>
        string loadSetting(ESettingsType type, string key, string defaultValue);

        int loadSetting(ESettingsType type, string key, int defaultValue);

        double loadSetting(ESettingsType type, string key, double defaultValue);

        bool loadSetting(ESettingsType type, string key, bool defaultValue);

        string[] loadSetting(ESettingsType type, string key, string[] defaultValue);
    }
}
