using System;
using System.Collections.ObjectModel;

namespace org.symefen.lumos.Kernel.Run {
    /// <summary>
    /// A kernel manager: initialized at startup after its dependencies, shut down in reverse order.
    /// </summary>
    public interface IManager {
        string ManagerName { get; }
        bool IsInitialized { get; }
        /// <summary>
        /// Managers that must be initialized before this one.
        /// </summary>
        ReadOnlyCollection<Type> ManagerDependencies { get; }

        void initialize();
        void shutdown();
    }
}
