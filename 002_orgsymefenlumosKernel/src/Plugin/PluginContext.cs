/*
 * Gives a plugin its id and name, its GUI communication factory, the shared command and message
 * managers, and a settings store scoped to the plugin. The constructor stores its three arguments
 * as given, without checks. Every saveSetting and loadSetting overload rewrites the key with
 * createSettingsKey and forwards it to the SettingsManager singleton, so settings of different
 * plugins are kept apart by their id prefix.
 */
using System;
using LumosLIB.Kernel.Plugin;
using log4net;
using org.symefen.lumos.Kernel.Command;
using org.symefen.lumos.Kernel.Messaging;
using org.symefen.lumos.Kernel.Settings;

namespace org.symefen.lumos.Kernel.Plugin
{
    public class PluginContext : IKernelPluginContext, IPluginContext
    {
        private readonly string pluginId;
        private readonly string pluginName;
        private readonly IGUICommunicationFactory _communicationFactory;

        public PluginContext(string pluginId, string pluginName, IGUICommunicationFactory communicationFactory)
        {
            this.pluginId = pluginId;
            this.pluginName = pluginName;
            _communicationFactory = communicationFactory;
        }

        public String PluginID { get { return pluginId; } }

        public String PluginName { get { return pluginName; } }

        /// <summary>
        /// Returns the factory passed to the constructor, which may be null.
        /// </summary>
        public IGUICommunicationFactory CommunicationFactory
        {
            get
            {
                return _communicationFactory;
            }
        }

        /// <summary>
        /// Both manager properties fetch the singleton on each access instead of holding a
        /// reference.
        /// </summary>
        public ICommandManager CommandManager
        {
            get { return Command.CommandManager.getInstance(); }
        }

        public IMessageManager MessageManager
        {
            get { return Messaging.MessageManager.getInstance(); }
        }

        /// <summary>
        /// Each save overload returns whatever setUnregisteredSetting returns for the rewritten
        /// key; the value's type picks the overload.
        /// </summary>
        public bool saveSetting(ESettingsType type, string key, string value)
        {
            string new_key = createSettingsKey(key);
            return SettingsManager.getInstance().setUnregisteredSetting(type, new_key, value);
        }

        public bool saveSetting(ESettingsType type, string key, int value)
        {
            string new_key = createSettingsKey(key);
            return SettingsManager.getInstance().setUnregisteredSetting(type, new_key, value);
        }

        public bool saveSetting(ESettingsType type, string key, double value)
        {
            string new_key = createSettingsKey(key);
            return SettingsManager.getInstance().setUnregisteredSetting(type, new_key, value);
        }

        public bool saveSetting(ESettingsType type, string key, bool value)
        {
            string new_key = createSettingsKey(key);
            return SettingsManager.getInstance().setUnregisteredSetting(type, new_key, value);
        }

        public bool saveSetting(ESettingsType type, string key, string[] value)
        {
            string new_key = createSettingsKey(key);
            return SettingsManager.getInstance().setUnregisteredSetting(type, new_key, value);
        }

        /// <summary>
        /// Loads read the same rewritten key that the matching saveSetting wrote, and defaultValue
        /// is handed to getUnregisteredSetting unchanged.
        /// </summary>
        public string loadSetting(ESettingsType type, string key, string defaultValue)
        {
            string new_key = createSettingsKey(key);
            return SettingsManager.getInstance().getUnregisteredSetting(type, new_key, defaultValue);

        }

        public int loadSetting(ESettingsType type, string key, int defaultValue)
        {
            string new_key = createSettingsKey(key);
            return SettingsManager.getInstance().getUnregisteredSetting(type, new_key, defaultValue);
        }

        public double loadSetting(ESettingsType type, string key, double defaultValue)
        {
            string new_key = createSettingsKey(key);
            return SettingsManager.getInstance().getUnregisteredSetting(type, new_key, defaultValue);
        }

        public bool loadSetting(ESettingsType type, string key, bool defaultValue)
        {
            string new_key = createSettingsKey(key);
            return SettingsManager.getInstance().getUnregisteredSetting(type, new_key, defaultValue);
        }

        public string[] loadSetting(ESettingsType type, string key, string[] defaultValue)
        {
            string new_key = createSettingsKey(key);
            return SettingsManager.getInstance().getUnregisteredSetting(type, new_key, defaultValue);
        }

        /// <summary>
        /// Spaces become underscores in both parts, which are then joined by three underscores. For
        /// example, id "Light Desk" and key "last scene" give "Light_Desk___last_scene". A null id
        /// or key throws NullReferenceException from Replace.
        /// </summary>
        private string createSettingsKey(string key)
        {
            return pluginId.Replace(' ', '_') + "___" + key.Replace(' ', '_');
        }
    }
}
