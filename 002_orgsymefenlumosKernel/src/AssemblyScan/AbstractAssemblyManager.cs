/*
 * Keeps a registry of loaded assemblies keyed by full name, each with its file bytes and origin
 * kind, and hands their types to registered listeners. startManager loads the kernel assembly,
 * those of its references whose dll sits in the core folder, and every dll in the plug-in folder,
 * then calls startService and scans the newly loaded assemblies for a snapshot of the listeners. A
 * listener registered after start gets the existing non-Test assemblies scanned for it alone, and
 * registerAssembly adds assemblies later. The assembly and listener collections each have their
 * own lock, and scanning runs outside both, so listener code may call back in.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using org.symefen.lumos.Kernel.Run;

namespace org.symefen.lumos.Kernel.AssemblyScan {
    /// <summary>
    /// Loads the core assemblies (the kernel and its libraries in the program folder) and the
    /// plug-in assemblies, hands their types to the assembly listeners and resolves them for the
    /// runtime.
    /// </summary>
    public abstract class AbstractAssemblyManager : AbstractManagerAndService {
        /// <summary>
        /// A loaded assembly with its bytes.
        /// </summary>
        public sealed class LumosAssembly {
            public LumosAssembly(Assembly assembly, byte[] bytes, EAssemblyType type) {
                AssemblyObject = assembly;
                AssemblyBytes = bytes;
                Type = type;
            }

            public Assembly AssemblyObject { get; private set; }
            /// <summary>
            /// Null when the loaded assembly has no file location.
            /// </summary>
            public byte[] AssemblyBytes { get; private set; }
            public EAssemblyType Type { get; private set; }

            public override string ToString() {
                return AssemblyObject.GetName().Name + " (" + Type + ")";
            }
        }

        /// <summary>
        /// Keyed by Assembly.FullName: the first registration of a name wins and later ones are
        /// ignored.
        /// </summary>
        private readonly Dictionary<string, LumosAssembly> assemblies = new Dictionary<string, LumosAssembly>();
        private readonly List<IAssemblyListener> listeners = new List<IAssemblyListener>();
        /// <summary>
        /// Null until startManager sets it; the resolve handler then skips the folder lookup.
        /// </summary>
        private string pluginPath;

        public LumosAssembly this[string fullName] {
            get {
                lock (assemblies) {
                    LumosAssembly a;
                    return assemblies.TryGetValue(fullName, out a) ? a : null;
                }
            }
        }

        public IEnumerable<LumosAssembly> Assemblys {
            // A copy taken under the lock, so callers can enumerate while other threads register
            // assemblies.
            get { lock (assemblies) return assemblies.Values.ToList(); }
        }

        public byte[] getAssemblyBytes(string fullName) {
            LumosAssembly a = this[fullName];
            return a == null ? null : a.AssemblyBytes;
        }

        /// <summary>
        /// Registers the listener; once started, it gets the types of all loaded assemblies at once.
        /// </summary>
        public void registerAssemblyListener(IAssemblyListener listener) {
            lock (listeners) {
                // A duplicate registration returns here, so its assemblies are not scanned a
                // second time.
                if (listeners.Contains(listener)) return;
                listeners.Add(listener);
            }
            // Before start, nothing is scanned here; startManager scans every loaded assembly for
            // the listeners it snapshots. Test assemblies are left out of this catch-up scan.
            if (IsStarted)
                foreach (LumosAssembly a in Assemblys.Where(c => c.Type != EAssemblyType.Test))
                    scanAssembly(a, new[] { listener });
        }

        public void deregisterAssemblyListener(IAssemblyListener listener) {
            lock (listeners) listeners.Remove(listener);
        }

        /// <summary>
        /// Adds an assembly (e.g. one built at run time); with scan its types go to the listeners.
        /// </summary>
        public void registerAssembly(Assembly assembly, byte[] bytes, EAssemblyType type, bool scan) {
            LumosAssembly a = new LumosAssembly(assembly, bytes, type);
            lock (assemblies) {
                // An already known full name is dropped without a scan, even when scan is true.
                if (assemblies.ContainsKey(assembly.FullName)) return;
                assemblies[assembly.FullName] = a;
            }
            log.Debug("Assembly {0} registered.", a);
            if (scan) {
                IAssemblyListener[] l;
                // Snapshot of the listeners, so the scan runs without holding the lock.
                lock (listeners) l = listeners.ToArray();
                scanAssembly(a, l);
            }
        }

        /// <summary>
        /// Loads the kernel with the libraries beside it and every dll in the plug-in folder, then
        /// scans them.
        /// </summary>
        protected void startManager(string corePath, string pluginPath) {
            this.pluginPath = pluginPath;
            Assembly kernel = typeof(AbstractAssemblyManager).Assembly;
            List<LumosAssembly> loaded = new List<LumosAssembly>();
            loaded.Add(load(kernel, EAssemblyType.Core));
            // Only references with a matching dll in corePath are loaded, and they are loaded by
            // name with Assembly.Load rather than from that file.
            foreach (AssemblyName name in kernel.GetReferencedAssemblies().Where(c => File.Exists(Path.Combine(corePath, c.Name + ".dll")))) {
                try {
                    loaded.Add(load(Assembly.Load(name), EAssemblyType.Core));
                } catch (Exception e) {
                    log.Warn("Unable to load Core Assembly {0}: {1}", name.Name, e.Message);
                }
            }
            if (Directory.Exists(pluginPath)) {
                foreach (string file in Directory.GetFiles(pluginPath, "*.dll")) {
                    try {
                        loaded.Add(load(Assembly.LoadFrom(file), EAssemblyType.Lib));
                    } catch (Exception e) {
                        log.Warn("Unable to load Plugin Assembly {0}: {1}", file, e.Message);
                    }
                }
            } else log.Info("Plugin Folder {0} doesn't exist.", pluginPath);

            // The services start before any scan, and only listeners registered by the snapshot
            // below get these assemblies from this call.
            startService();
            IAssemblyListener[] l;
            lock (listeners) l = listeners.ToArray();
            // load returns null for names already registered; skipping them avoids scanning an
            // assembly twice.
            foreach (LumosAssembly a in loaded.Where(c => c != null))
                scanAssembly(a, l);
        }

        private LumosAssembly load(Assembly assembly, EAssemblyType type) {
            lock (assemblies) {
                if (assemblies.ContainsKey(assembly.FullName)) return null;
                // An in-memory assembly has an empty Location and is stored with null bytes.
                byte[] bytes = string.IsNullOrEmpty(assembly.Location) ? null : File.ReadAllBytes(assembly.Location);
                LumosAssembly a = new LumosAssembly(assembly, bytes, type);
                assemblies[assembly.FullName] = a;
                log.Info("Loaded Assembly {0}", a);
                return a;
            }
        }

        private void scanAssembly(LumosAssembly a, IEnumerable<IAssemblyListener> toInform) {
            Type[] types;
            try {
                types = a.AssemblyObject.GetTypes();
            } catch (ReflectionTypeLoadException e) {
                log.Warn("Not all Types of {0} could be loaded: {1}", a, e.Message);
                // Types holds null for each type that failed, so only the loadable ones are
                // scanned.
                types = e.Types.Where(c => c != null).ToArray();
            }
            foreach (IAssemblyListener listener in toInform) {
                foreach (Type t in types.Where(c => listener.ListeningTypes.Any(lt => isOfType(c, lt)))) {
                    try {
                        listener.scanNewType(t, a.Type);
                    } catch (Exception e) {
                        log.Error("Error in AssemblyListener {0} for Type {1}: {2}", e, listener.GetType().Name, t, e.Message);
                    }
                }
            }
        }

        private static bool isOfType(Type t, Type listening) {
            // The listened type itself is never reported, only types derived from it or
            // implementing it.
            if (t == listening) return false;
            // For a non-generic or closed generic type, any assignable type matches, including
            // interfaces and abstract types.
            if (!listening.IsGenericTypeDefinition) return listening.IsAssignableFrom(t);
            // For an open definition, the base chain is compared by generic definition, e.g. class
            // Foo : Bar<int> matches Bar<>; t's own definition is not checked, so Bar<int> itself
            // matches only through an interface.
            for (Type b = t.BaseType; b != null; b = b.BaseType)
                if (b.IsGenericType && b.GetGenericTypeDefinition() == listening) return true;
            return t.GetInterfaces().Any(c => c.IsGenericType && c.GetGenericTypeDefinition() == listening);
        }

        /// <summary>
        /// Resolves registered assemblies and assemblies in the plug-in folder by name.
        /// </summary>
        protected Assembly CurrentDomain_AssemblyResolve(object sender, ResolveEventArgs args) {
            AssemblyName name = new AssemblyName(args.Name);
            // An exact full-name match comes first, then any registered assembly with the same
            // simple name, so a request for another version gets the loaded one; otherwise the
            // plug-in folder is tried, and null leaves the load failing.
            LumosAssembly known = Assemblys.FirstOrDefault(c => c.AssemblyObject.FullName == args.Name)
                                  ?? Assemblys.FirstOrDefault(c => c.AssemblyObject.GetName().Name == name.Name);
            if (known != null) return known.AssemblyObject;
            if (!string.IsNullOrEmpty(pluginPath)) {
                string file = Path.Combine(pluginPath, name.Name + ".dll");
                if (File.Exists(file)) return Assembly.LoadFrom(file);
            }
            return null;
        }
    }
}
