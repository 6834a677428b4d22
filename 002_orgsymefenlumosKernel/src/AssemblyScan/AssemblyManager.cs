/*
 * Singleton that ties the assembly-scanning base class into the kernel's manager, service and
 * console-menu lifecycles. initialize hooks the app domain's AssemblyResolve event and registers
 * the console menu, then runs the base initialisation; shutdown reverses this after the base shuts
 * down. startService requires initialize to have run, and passes the startup path and its Plugins
 * subfolder to the base startManager. The other methods report on the loaded assemblies: a GUI
 * availability check, field-based dependency tracing, and the status and type listings behind the
 * Assembly console menu.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text;
using org.symefen.lumos.Kernel.Log;
using org.symefen.lumos.Kernel.Run;
using System.Collections.ObjectModel;
using System.IO;
using org.symefen.lumos.Kernel.Exceptions;
using LumosLIB.Tools;
using org.symefen.lumos.Kernel.Plugin;

namespace org.symefen.lumos.Kernel.AssemblyScan {
    public class AssemblyManager : AbstractAssemblyManager, ILumosManager, ILumosService, IService, IConsoleMenuProvider {
        /// <summary>
        /// The instance is created eagerly, and the private constructor stops any other instance,
        /// so every caller shares one registration and state.
        /// </summary>
        private static readonly AssemblyManager instance = new AssemblyManager();
        private AssemblyManager() {
        }

        public static AssemblyManager getInstance() {
            return instance;
        }

        void IManager.initialize() {
            // The resolve handler is attached before initializeManager runs, so assembly loads
            // triggered during base initialisation already reach it.
            AppDomain.CurrentDomain.AssemblyResolve += new ResolveEventHandler(CurrentDomain_AssemblyResolve);

            KernelRunManager.getInstance().registerConsoleMenuProvider(this);

            this.initializeManager();
        }

        void IManager.shutdown() {
            this.shutdownManager();

            // A new delegate with the same target and method compares equal to the one added in
            // initialize, so this removes that handler.
            AppDomain.CurrentDomain.AssemblyResolve -= new ResolveEventHandler(CurrentDomain_AssemblyResolve);
            KernelRunManager.getInstance().deregisterConsoleMenuProvider(this);
        }

        bool IManager.IsInitialized {
            get { return base.IsInitialized; }
            
        }

        ReadOnlyCollection<Type> IManager.ManagerDependencies {
            get { return new List<Type> { typeof(KernelRunManager)}.AsReadOnly(); }
        }

        void IService.startService() {
            // Starting before initialize throws NotInitializedException instead of scanning.
            if (!base.IsInitialized) {
                throw NotInitializedException.getManagerNotInitialized(this.ManagerName);
            }

            string runPath = AbstractRunManager<ILumosManager, ILumosService>.StartupPath;

            if (!string.IsNullOrEmpty(runPath)) {
                base.startManager(runPath, Path.Combine(runPath, "Plugins"));
            }
            else {
                log.Error("Unable to start AssemblyManager because StartupPath is null or empty!");
            }
        }

        void IService.stopService() {
            base.stopService();
        }

        string IService.ServiceName {
            get { return base.ServiceName; }
        }

        bool IService.IsStarted {
            get { return base.IsStarted; }
        }

        ReadOnlyCollection<Type> IService.ServiceDependencies {
            get { return new List<Type>().AsReadOnly(); }
        }

        /// <summary>
        /// Returns true unless a requested assembly that the manager knows as a Lib is not a GUI
        /// window assembly according to PluginManager. Names for which the indexer returns null,
        /// Core assemblies and other types leave the result unchanged, and an empty array yields
        /// true. The loop stops at the first false: for [CoreX, LibY not in the GUI, LibZ], CoreX
        /// keeps true, LibY sets false, and LibZ is never checked.
        /// </summary>
        public bool AssemblysInGUIAvailable(params AssemblyName[] assemblys) {

            bool retVal = true;
            for (int i = 0; i < assemblys.Length && retVal; i++) {
                var name = assemblys[i];
                var ass = this[name.FullName];
                if (ass != null) {
                    switch (ass.Type) {
                        case EAssemblyType.Lib:
                            retVal &= PluginManager.getInstance().IsGUIWindowAssembly(name.FullName);
                            break;
                        case EAssemblyType.Core:
                            break;
                    }
                }
            }


            return retVal;
        }

        public void PrintAssemblyDependencies(object o) {
            if (o == null)
                return;

            Type t = o.GetType();
            IEnumerable<Assembly> refs = getReferencedAssemblys(t);

            // The {0} placeholder stays in the text, and the type is passed to log.Debug as the
            // argument that goes with it.
            StringBuilder sb = new StringBuilder().AppendLine("Type {0} references Assemblys:");
            foreach(var r in refs)
                sb.AppendLine(r.GetName().Name);
            sb.AppendLine();

            log.Debug(sb.ToString(), t);
        }


        private IEnumerable<Assembly> getReferencedAssemblys(Type t) {
            return getReferencedAssemblys(t, new HashSet<Type>());
        }
        /// <summary>
        /// Collects the assembly of t and, recursively, the assemblies of its field types, covering
        /// instance and static fields of any visibility; the base type itself is not visited.
        /// checkedTypes is shared across the whole recursion, so each type is visited once and
        /// cycles end. For example, a type Node with a field of type Node adds its own assembly and
        /// skips that field. Results are keyed by full name, so each assembly appears once.
        /// </summary>
        private IEnumerable<Assembly> getReferencedAssemblys(Type t, ISet<Type> checkedTypes) {
            Dictionary<string, Assembly> retVal = new Dictionary<string, Assembly>();

            retVal[t.Assembly.FullName] = t.Assembly;
            checkedTypes.Add(t);

            // The checkedTypes filter is evaluated lazily, field by field, so a type reached while
            // recursing into an earlier field is also skipped for later fields.
            foreach(var ass in t.GetFields(BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic).Where(c => !checkedTypes.Contains(c.FieldType)).SelectMany(c => getReferencedAssemblys(c.FieldType, checkedTypes)).Where(c => !retVal.ContainsKey(c.FullName))) {
                retVal[ass.FullName] = ass;
            }



            return retVal.Values;
        }

        string IConsoleMenuProvider.MenuDescriptor {
            get { return "Assembly"; }
        }

        int IConsoleMenuProvider.SortIndex {
            get { return 0; }
        }

        string IConsoleMenuProvider.Menu {
            get {
                return Environment.NewLine +
                    "status: Prints the overall status." + Environment.NewLine +
                    "types: Prints all the public Types of the Base DLLs" + Environment.NewLine +
                    "exit: Return to previous menu." + Environment.NewLine +
                    "help: Prints this help." + Environment.NewLine +
                    Environment.NewLine;
            }
        }

        string IConsoleMenuProvider.handleInput(string[] inputParts, string sessionID) {
            // Only the first word counts, matched case-insensitively; exit returns null to leave
            // the menu, and any unknown word falls through to the help text.
            switch (inputParts[0].ToLowerInvariant()) {
                case "status":
                    return printStatus();
                case "types":
                    return printPublicTypes();
                case "exit":
                    return null;
                default:
                case "help":
                    return ((IConsoleMenuProvider)this).Menu;
            }
        }

        string IConsoleMenuProvider.getPwd(string sessionID) {
            return ((IConsoleMenuProvider)this).MenuDescriptor;
        }


        private string printStatus() {
            StringBuilder sb = new StringBuilder().AppendLine().AppendLine("Assemblys:");
            foreach (var x in this.Assemblys) {
                DateTime? buildTime = ReflectionTools.getAssemblyBuildTime(x.AssemblyBytes);

                sb.Append(x.AssemblyObject.GetName().Name);
                if (buildTime.HasValue)
                    sb.Append($": Build {buildTime} UTC");

                sb.AppendLine();
            }

            sb.AppendLine().AppendLine();

            return sb.ToString();
        }

        private string printPublicTypes() {
            var sb = new StringBuilder().AppendLine();
            sb.AppendLine("Types:");
            foreach (var ass in this.Assemblys.Where(c => c.Type == EAssemblyType.Core)) {
                sb.Append("Assembly: ").AppendLine(ass.ToString());
                sb.AppendLine("-".PadLeft(30, '-'));
                Type[] types = null;
                // If GetExportedTypes throws, the error is swallowed, and the assembly is printed
                // with its header but no types.
                try {
                    types = ass.AssemblyObject.GetExportedTypes();
                }
                catch { 
                }
                if (types != null) {
                    // Interfaces and abstract types are dropped, which also drops static classes
                    // because they are abstract in metadata; the rest are sorted by full name.
                    var typesToPrint = types.Where(c => !c.IsInterface && !c.IsAbstract);
                    foreach (var type in typesToPrint.OrderBy(c => c.FullName)) {
                        sb.AppendLine(type.FullName);
                    }
                }
                sb.AppendLine();
            }
            sb.AppendLine();

            var retVal = sb.ToString();

            return retVal;
        }
    }
}
