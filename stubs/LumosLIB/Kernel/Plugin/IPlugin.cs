// Stand-in for the maker's shared library (LumosLIB): the plug-in interface shared by kernel and GUI plug-ins.
using System;
using System.Collections.ObjectModel;

namespace LumosLIB.Kernel.Plugin
{
    public interface IPlugin
    {
        string ID { get; }

        string Name { get; }

        void startPlugin();

        void stopPlugin();

        /// <summary>
        /// Raised when the plug-in fails; EnabledStatus false asks for it to be disabled.
        /// </summary>
        event EventHandler<ErrorEventArgs> PluginError;
    }

    public class ErrorEventArgs : EventArgs
    {
        public ErrorEventArgs(string message, bool enabledStatus, Exception exception = null)
        {
            Message = message;
            EnabledStatus = enabledStatus;
            Exception = exception;
        }

        public string Message { get; }

        /// <summary>
        /// Whether the plug-in stays enabled after the error.
        /// </summary>
        public bool EnabledStatus { get; }

        public Exception Exception { get; }
    }

    /// <summary>
    /// The plug-in functions the GUI uses.
    /// </summary>
    public interface IGUIPluginManager
    {
        ReadOnlyCollection<PluginMetadata> Plugins { get; }

        PluginMetadata GetPluginMetadata(string pluginId);

        bool IsPluginEnabled(string pluginId);

        void EnablePlugin(string pluginId);

        void DisablePlugin(string pluginId);
    }
}
