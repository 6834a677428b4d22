using System.Collections.ObjectModel;
using LumosLIB.Kernel.Plugin;

namespace org.symefen.lumos.Kernel.Plugin {
    /// <summary>
    /// Lists the kernel plugins and enables or disables them.
    /// </summary>
    public interface IPluginManager {
        ReadOnlyCollection<PluginMetadata> Plugins { get; }
        PluginMetadata GetPluginMetadata(string pluginId);
        bool IsPluginEnabled(string pluginId);
        void EnablePlugin(string pluginId);
        void DisablePlugin(string pluginId);
    }
}
