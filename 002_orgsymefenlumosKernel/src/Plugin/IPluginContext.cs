namespace org.symefen.lumos.Kernel.Plugin {
    /// <summary>
    /// What a plugin gets to know about itself from the host.
    /// </summary>
    public interface IPluginContext {
        string PluginID { get; }
        string PluginName { get; }
    }
}
