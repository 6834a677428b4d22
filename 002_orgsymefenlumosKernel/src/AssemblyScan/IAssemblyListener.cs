using System;

namespace org.symefen.lumos.Kernel.AssemblyScan {
    /// <summary>
    /// Gets every type of the scanned assemblies that is one of its ListeningTypes (derives from or
    /// implements it).
    /// </summary>
    public interface IAssemblyListener {
        Type[] ListeningTypes { get; }

        void scanNewType(Type t, EAssemblyType type);
        void typeRemoved(Type t, EAssemblyType type);
    }
}
