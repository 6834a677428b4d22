using System;
using LumosLIB.Kernel.Log;

namespace org.symefen.lumos.Kernel.Run {
    /// <summary>
    /// Common state of a kernel manager that is also a service: initialized and started flags,
    /// names and the logger of the concrete type. A GUI reaches it by remoting for as long as the kernel runs.
    /// </summary>
    public abstract class AbstractManagerAndService : MarshalByRefObject {
        protected readonly ILumosLog log;
        private volatile bool initialized;
        private volatile bool started;

        protected AbstractManagerAndService() {
            log = LumosLogger.getInstance(GetType());
        }

        public string ManagerName {
            get { return GetType().Name; }
        }

        public string ServiceName {
            get { return GetType().Name; }
        }

        /// <summary>
        /// True once initializeManager ran and the hook agrees.
        /// </summary>
        public bool IsInitialized {
            get { return initialized && IsInitializedHook; }
        }

        /// <summary>
        /// Lets a manager report itself as not yet initialized, e.g. while a background part starts.
        /// </summary>
        protected virtual bool IsInitializedHook {
            get { return true; }
        }

        public bool IsStarted {
            get { return started; }
        }

        protected void initializeManager() {
            initialized = true;
            log.Debug("Manager {0} initialized.", ManagerName);
        }

        protected void shutdownManager() {
            initialized = false;
            log.Debug("Manager {0} shut down.", ManagerName);
        }

        protected void startService() {
            started = true;
            log.Debug("Service {0} started.", ServiceName);
        }

        protected void stopService() {
            started = false;
            log.Debug("Service {0} stopped.", ServiceName);
        }

        public override object InitializeLifetimeService() {
            return null;
        }

        /// <summary>
        /// Called once every service of the kernel has started.
        /// </summary>
        public virtual void StartupFinished() {
        }
    }
}
