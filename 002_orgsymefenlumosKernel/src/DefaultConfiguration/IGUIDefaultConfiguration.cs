using System;
using org.symefen.lumos.Kernel.Settings;

namespace org.symefen.lumos.Kernel.DefaultConfiguration {
    /// <summary>
    /// A default configuration as the GUI sees it.
    /// </summary>
    public interface IGUIDefaultConfiguration {
        string ID { get; }
        string Name { get; }
        Type ParameterType { get; }
        /// <summary>
        /// APPLICATION or PROJECT.
        /// </summary>
        ESettingsType ConfigurationType { get; }
    }
}
