using System;
using LumosLIB.Kernel;
using org.symefen.lumos.Kernel.Naming;

namespace org.symefen.lumos.Kernel.DefaultConfiguration {
    /// <summary>
    /// The parameters of a default configuration (e.g. of scene lists or executors) that new items
    /// start with.
    /// </summary>
    public interface IDefaultParameterable : IParameterable<GenericParameter> {
        event PropertyChangedEvent PropertyChanged;

        /// <summary>
        /// The name the configuration is stored and shown under.
        /// </summary>
        string ConfigurationName { get; }
        /// <summary>
        /// The type of the configuration's parameters.
        /// </summary>
        Type ParameterType { get; }

        IDefaultParameterable Clone();
    }
}
