/*
 * Drives the kernel lifecycle for the registered managers and services. startup orders each group
 * by dependencies, initializes managers and then starts services, recording each success; shutdown
 * walks those records backwards. The managers list doubles as the lock for every shared list, and
 * copies are taken under it so callbacks and events run unlocked. RunLevel advances through NONE,
 * INITIALIZING, STARTING and RUNNING on startup, then SHUTDOWN and STOPPED on shutdown, logging
 * each change.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using LumosLIB.Kernel.Log;

namespace org.symefen.lumos.Kernel.Run {
    /// <summary>
    /// Starts registered managers in dependency order, then their services, and stops both in
    /// reverse order.
    /// </summary>
    public abstract class AbstractRunManager<TManager, TService>
        where TManager : class, IManager
        where TService : class, IService {
        protected readonly ILumosLog log;
        private readonly List<TManager> managers = new List<TManager>();
        private readonly List<TService> services = new List<TService>();
        /// <summary>
        /// Hold only items that were successfully initialized or started, in that order; shutdown
        /// and the Do methods rely on this, and shutdown replaces both lists with empty ones.
        /// </summary>
        private List<TManager> initializedManagers = new List<TManager>();
        private List<TService> startedServices = new List<TService>();
        private ERunLevel runLevel = ERunLevel.NONE;

        public event EventHandler<RunEventArgs<TManager>> ManagerStarted;
        public event EventHandler<RunEventArgs<TService>> ServiceStarted;
        public event EventHandler<RunEventArgs<TManager>> ManagerStopped;
        public event EventHandler<RunEventArgs<TService>> ServiceStopped;

        protected AbstractRunManager() {
            log = LumosLogger.getInstance(GetType());
        }

        /// <summary>
        /// The folder of the running program.
        /// </summary>
        public static string StartupPath {
            // The directory of the assembly that declares this class.
            get { return Path.GetDirectoryName(typeof(AbstractRunManager<TManager, TService>).Assembly.Location); }
        }

        public ERunLevel RunLevel {
            get { return runLevel; }
            protected set {
                runLevel = value;
                log.Info("Kernel Run Level: {0}", value);
            }
        }

        public bool KernelStartup {
            // True while startup is working through managers or services; a startup that failed
            // stays at one of these levels.
            get { return runLevel == ERunLevel.INITIALIZING || runLevel == ERunLevel.STARTING; }
        }

        public bool KernelRunning {
            get { return runLevel == ERunLevel.RUNNING; }
        }

        public bool KernelStartupOrRunning {
            get { return KernelStartup || KernelRunning; }
        }

        public bool AllManagersAndServicesStarted {
            get {
                // Checks every registered item, not only those startup recorded, and also requires
                // the RUNNING level.
                lock (managers)
                    return KernelRunning && managers.All(c => c.IsInitialized) && services.All(c => c.IsStarted);
            }
        }

        protected void registerManager(TManager manager) {
            // Duplicates, by Equals, are ignored, so an item is initialized or started at most
            // once per startup.
            lock (managers)
                if (!managers.Contains(manager)) managers.Add(manager);
        }

        protected void registerService(TService service) {
            lock (managers)
                if (!services.Contains(service)) services.Add(service);
        }

        /// <summary>
        /// Initializes all managers (dependencies first), starts all services (dependencies first)
        /// and tells the services that the startup finished. Returns false on the first failure.
        /// </summary>
        protected bool startup() {
            List<TManager> managerOrder;
            List<TService> serviceOrder;
            lock (managers) {
                // Sorted under the lock; the initialize and start calls below run outside it.
                managerOrder = sortByDependencies(managers, c => c.ManagerDependencies, c => c.ManagerName);
                serviceOrder = sortByDependencies(services, c => c.ServiceDependencies, c => c.ServiceName);
            }

            RunLevel = ERunLevel.INITIALIZING;
            foreach (TManager manager in managerOrder) {
                try {
                    log.Debug("Initializing Manager {0}", manager.ManagerName);
                    manager.initialize();
                } catch (Exception e) {
                    log.Fatal("Unable to initialize Manager {0}: {1}", e, manager.ManagerName, e.Message);
                    // Returning here leaves RunLevel at INITIALIZING with the managers before this
                    // one recorded, so a later shutdown still shuts them down.
                    return false;
                }
                // Recorded only after initialize returned, so a manager that threw is never shut
                // down.
                lock (managers) initializedManagers.Add(manager);
                ManagerStarted?.Invoke(this, new RunEventArgs<TManager>(manager, RunLevel));
            }

            RunLevel = ERunLevel.STARTING;
            foreach (TService service in serviceOrder) {
                try {
                    log.Debug("Starting Service {0}", service.ServiceName);
                    service.startService();
                } catch (Exception e) {
                    log.Fatal("Unable to start Service {0}: {1}", e, service.ServiceName, e.Message);
                    // As with managers, RunLevel stays at STARTING and the services already
                    // started remain recorded for shutdown.
                    return false;
                }
                lock (managers) startedServices.Add(service);
                ServiceStarted?.Invoke(this, new RunEventArgs<TService>(service, RunLevel));
            }

            RunLevel = ERunLevel.RUNNING;
            // Every service has started by now; a failing StartupFinished is only logged and
            // doesn't change the result.
            foreach (TService service in serviceOrder) {
                try {
                    service.StartupFinished();
                } catch (Exception e) {
                    log.Error("Error in StartupFinished of Service {0}: {1}", e, service.ServiceName, e.Message);
                }
            }
            return true;
        }

        /// <summary>
        /// Stops the started services and shuts the initialized managers down, each in reverse
        /// start order. A hard shutdown skips both and only ends the run.
        /// </summary>
        protected void shutdown(bool hard) {
            // SHUTDOWN is set first, even for a hard shutdown, so readers see it while stopping
            // runs.
            RunLevel = ERunLevel.SHUTDOWN;
            if (!hard) {
                List<TService> stopOrder;
                // Reverse of start order, so a service stops before those it depends on; the copy
                // lets the loop run without the lock.
                lock (managers) stopOrder = Enumerable.Reverse(startedServices).ToList();
                foreach (TService service in stopOrder) {
                    try {
                        log.Debug("Stopping Service {0}", service.ServiceName);
                        service.stopService();
                    } catch (Exception e) {
                        // Errors are logged and the loop goes on; ServiceStopped is still raised
                        // for a service whose stop threw.
                        log.Error("Error when stopping Service {0}: {1}", e, service.ServiceName, e.Message);
                    }
                    ServiceStopped?.Invoke(this, new RunEventArgs<TService>(service, RunLevel));
                }

                List<TManager> shutdownOrder;
                // Managers are shut down only after all recorded services, also in reverse order
                // of initialization.
                lock (managers) shutdownOrder = Enumerable.Reverse(initializedManagers).ToList();
                foreach (TManager manager in shutdownOrder) {
                    try {
                        log.Debug("Shutting down Manager {0}", manager.ManagerName);
                        manager.shutdown();
                    } catch (Exception e) {
                        log.Error("Error when shutting down Manager {0}: {1}", e, manager.ManagerName, e.Message);
                    }
                    ManagerStopped?.Invoke(this, new RunEventArgs<TManager>(manager, RunLevel));
                }
            }
            lock (managers) {
                // Fresh lists even after a hard shutdown, so a later startup records from scratch.
                startedServices = new List<TService>();
                initializedManagers = new List<TManager>();
            }
            RunLevel = ERunLevel.STOPPED;
        }

        /// <summary>
        /// Runs the action on each initialized manager in initialization order (dependencies
        /// first) until it returns false; true when it never did.
        /// </summary>
        public bool DoManagerTopDown(Func<TManager, bool> managerAction) {
            List<TManager> l;
            // Copied under the lock so the action runs unlocked; All stops at the first false and
            // returns true when no manager is initialized.
            lock (managers) l = initializedManagers.ToList();
            return l.All(managerAction);
        }

        /// <summary>
        /// Like DoManagerTopDown in reverse order (dependents first).
        /// </summary>
        public bool DoManagerButtomUp(Func<TManager, bool> managerAction) {
            List<TManager> l;
            lock (managers) l = Enumerable.Reverse(initializedManagers).ToList();
            return l.All(managerAction);
        }

        /// <summary>
        /// Orders the items so every item follows the items whose types it depends on. Dependencies
        /// on types that are not registered (e.g. the run manager itself) count as met.
        /// </summary>
        private List<T> sortByDependencies<T>(IEnumerable<T> items, Func<T, IEnumerable<Type>> dependencies, Func<T, string> name) where T : class {
            // Depth-first sort: each item first visits the items its dependencies match, then
            // appends itself, so dependencies land earlier.
            List<T> all = items.ToList();
            List<T> sorted = new List<T>();
            HashSet<T> visiting = new HashSet<T>();
            Action<T> visit = null;
            visit = item => {
                if (sorted.Contains(item)) return;
                // An item met again while its own visit is still open closes a cycle: it is logged
                // and skipped there, and added when its own visit ends. For A depending on B's
                // type and B on A's, visit(A) reaches B, B reaches A and returns, so B is added
                // first and then A.
                if (!visiting.Add(item)) {
                    log.Warn("Cyclic dependency found at {0}", name(item));
                    return;
                }
                // A dependency is a Type matched with IsInstanceOfType, so depending on an
                // interface pulls in every registered implementation; an item never counts as its
                // own dependency, and a null list means none.
                foreach (Type dep in dependencies(item) ?? Enumerable.Empty<Type>())
                    foreach (T other in all.Where(c => c != item && dep.IsInstanceOfType(c)))
                        visit(other);
                visiting.Remove(item);
                if (!sorted.Contains(item)) sorted.Add(item);
            };
            all.ForEach(visit);
            return sorted;
        }
    }
}
