using System;
using System.Collections.ObjectModel;

namespace org.symefen.lumos.Kernel.Run {
    /// <summary>
    /// A kernel service: started after all managers are initialized and after its dependencies.
    /// </summary>
    public interface IService {
        string ServiceName { get; }
        bool IsStarted { get; }
        /// <summary>
        /// Services that must be started before this one.
        /// </summary>
        ReadOnlyCollection<Type> ServiceDependencies { get; }

        void startService();
        void stopService();
        /// <summary>
        /// Called once every service has started.
        /// </summary>
        void StartupFinished();
    }
}
