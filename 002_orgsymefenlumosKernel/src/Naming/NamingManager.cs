/*
 * Keeps a table of path prefixes mapped to lookup delegates, and resolves a requested path by
 * handing it to the delegate whose registered path shares the most leading segments with it. Paths
 * are trimmed of whitespace and of outer separator characters both when registered and when looked
 * up, so keys and queries are compared in the same form. Registration, removal, lookup and the
 * detail listing all lock the dictionary itself. The lookup counter slot is only fetched when the
 * service starts. The class also serves a small console menu with status and detail commands.
 */
using LumosLIB.Kernel;
using LumosLIB.Tools;
using log4net;
using org.symefen.lumos.Kernel.Exceptions;
using org.symefen.lumos.Kernel.Monitoring;
using org.symefen.lumos.Kernel.Run;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Text;
using PathNamingDictionary = System.Collections.Generic.Dictionary<string, org.symefen.lumos.Kernel.Naming.LumosNamingLookup>;

namespace org.symefen.lumos.Kernel.Naming
{

    public class NamingManager : AbstractManagerAndService, ILumosManager, IManager, IConsoleMenuProvider, ILumosService, IService
    {
        
        /// <summary>
        /// The only instance, created when the type is initialised; the private constructor stops
        /// other code from making more.
        /// </summary>
        private static readonly NamingManager instance = new NamingManager();
        /// <summary>
        /// Keys are trimmed paths without outer separators; values are the delegates that resolve
        /// paths under them. The dictionary also serves as the lock object for the methods below.
        /// </summary>
        private readonly PathNamingDictionary namingMappings = new PathNamingDictionary();
        /// <summary>
        /// Stays null until startService runs, so lookup checks for null before incrementing and
        /// earlier lookups go uncounted.
        /// </summary>
        private MonitorSlot lookupCount;

        private NamingManager()
        {
        }

        public static NamingManager getInstance()
        {
            return instance;
        }

        /// <summary>
        /// The console menu is registered with KernelRunManager before the manager initialises,
        /// which is why that manager is listed as the sole dependency.
        /// </summary>
        void IManager.initialize()
        {
            KernelRunManager.getInstance().registerConsoleMenuProvider(this, true);
            initializeManager();
        }

        void IManager.shutdown()
        {
            shutdownManager();
        }

        ReadOnlyCollection<Type> IManager.ManagerDependencies
        {
            get
            {
                // A fresh list is built on each read, so callers cannot alter a shared collection.
                List<Type> l = new List<Type>();
                l.Add(typeof(KernelRunManager));
                return l.AsReadOnly();
            }
        }

        bool IManager.IsInitialized
        {
            get { return IsInitialized; }
        }

        void IService.startService()
        {
            base.startService();
            // The counter slot is taken after the base start has run.
            lookupCount = KernelMonitoringManager.getInstance().getMonitorSlot("NamingManager", "Lookup Count", EMonitorSlotType.COUNTER);
        }

        void IService.stopService()
        {
            base.stopService();
        }

        string IService.ServiceName
        {
            get { return ServiceName; }
        }

        ReadOnlyCollection<Type> IService.ServiceDependencies
        {
            get { return new List<Type>().AsReadOnly(); }
        }

        bool IService.IsStarted
        {
            get { return IsStarted; }
        }
        /// <summary>
        /// The path is normalised exactly as lookup normalises it, so a path given with surrounding
        /// spaces or outer separators becomes the same key as its bare form. Registering that key a
        /// second time throws AlreadyRegisteredException rather than replacing the delegate.
        /// </summary>
        public void registerMapping(String path, LumosNamingLookup method)
        {
            if (String.IsNullOrWhiteSpace(path))
                throw new ArgumentException("Path can't be null or empty or whitespace");
            if (method == null)
                throw new ArgumentNullException("method");
                

            path = path.Trim().Trim(LumosConstants.NAMING_PATH_SEPERATOR_CHAR);

            lock (namingMappings)
            {
                // The duplicate check and the insert share one lock, so two concurrent callers
                // cannot both register the same path.
                if (namingMappings.ContainsKey(path))
                    throw new AlreadyRegisteredException("The path is already registered");

                namingMappings[path] = method;
            }



        }

        /// <summary>
        /// Null is ignored, and an unknown path changes nothing because Dictionary.Remove simply
        /// returns false. The path is normalised as in registerMapping, so callers may pass it with
        /// or without outer separators.
        /// </summary>
        public void deregisterMapping(String path)
        {
            if (path == null)
                return;

            path = path.Trim().Trim(LumosConstants.NAMING_PATH_SEPERATOR_CHAR);
            lock(namingMappings)
            {
                namingMappings.Remove(path);
            }
        }

        /// <summary>
        /// Every call is counted, including blank paths, which return null. The result is null when
        /// no registered path agrees with the query on at least its first segment, because the
        /// winning length has to exceed 0.
        /// </summary>
        public object lookup(String path)
        {
            if (lookupCount != null)
                lookupCount.Increment();

            if (String.IsNullOrWhiteSpace(path))
                return null;

            path = path.Trim().Trim(LumosConstants.NAMING_PATH_SEPERATOR_CHAR);

            LumosNamingLookup lookupMthd = null;
            int length=0;
            lock(namingMappings)
            {

                // Keys are visited shortest first, then alphabetically, and a key replaces the
                // current choice only with a strictly larger match count, so on a tie the earlier
                // key wins. Example: with keys "a" and "a<sep>b" and the path "a<sep>b<sep>c", "a"
                // matches 1 and "a<sep>b" matches 2, so the second delegate is chosen with length
                // 2.
                foreach(string knownPath in namingMappings.Keys.OrderBy(c=>c.Length).ThenBy(c=>c))
                {
                    int matched = match(path, knownPath);
                    if (matched > length)
                    {
                        length = matched;
                        lookupMthd = namingMappings[knownPath];
                    }
                }
            }
            
            if (lookupMthd != null)
            {
                // The delegate receives every non-empty segment of the whole path plus the number
                // of leading segments its key matched; segments from that index onward lie beyond
                // the registered key.
                String[] subpath = path.Split(new char[] { LumosConstants.NAMING_PATH_SEPERATOR_CHAR }, StringSplitOptions.RemoveEmptyEntries);
                return lookupMthd(subpath, length);
            }
            else
            {
                return null;
            }
        }

        string IConsoleMenuProvider.MenuDescriptor
        {
            get { return "Naming";  }
        }

        int IConsoleMenuProvider.SortIndex
        {
            get { return 0; }
        }

        string IConsoleMenuProvider.Menu
        {
            get
            {
                return Environment.NewLine
                    + "status: Prints the status of the NamingManager." + Environment.NewLine
                    + "detail: Prints detailed information about the registered Paths." + Environment.NewLine
                    + "exit: Return to the main menu." + Environment.NewLine
                    + "help: Prints this help." + Environment.NewLine
                    + Environment.NewLine;
            }
        }

        /// <summary>
        /// The prompt is the menu name whatever the session.
        /// </summary>
        string IConsoleMenuProvider.getPwd(string sessionID)
        {
            return ((IConsoleMenuProvider)this).MenuDescriptor;
        }

        /// <summary>
        /// The first word is compared case-insensitively, and inputParts must hold at least one
        /// element. "exit" returns null, while any other word, "help" included, returns the menu
        /// text.
        /// </summary>
        string IConsoleMenuProvider.handleInput(string[] inputParts, string sessionID)
        {
            switch (inputParts[0].ToLowerInvariant())
            {
                case "status":
                    return printStatus();
                case "detail":
                    return printDetail();
                case "exit":
                    return null;
            }
            return ((IConsoleMenuProvider)this).Menu;
        }

        /// <summary>
        /// Reads lookupCount.Value, so it depends on startService having set the slot.
        /// </summary>
        private string printStatus()
        {
            StringBuilder sb = new StringBuilder();
            sb.AppendLine();
            sb.Append("Paths registered: ").Append(namingMappings.Count).AppendLine();
            sb.Append("Lookups done: ").Append(lookupCount.Value.FormatDecimal()).AppendLine();
            sb.AppendLine();
            return sb.ToString();
        }

        /// <summary>
        /// Prints one line per registered path while holding the lock, so the listing is a
        /// consistent snapshot.
        /// </summary>
        private string printDetail()
        {
            StringBuilder sb = new StringBuilder();
            sb.AppendLine();
            lock(namingMappings)
            {
                foreach (KeyValuePair<String, LumosNamingLookup> entry in namingMappings)
                {
                    // The handler's target type is what gets printed; a static method with no
                    // target is listed by its declaring type.
                    sb.Append(entry.Key).Append(" --> ").AppendLine((entry.Value.Target != null ? entry.Value.Target.GetType() : entry.Value.Method.DeclaringType).Name);
                }                
            }
            sb.AppendLine();
            return sb.ToString();
        }

        /// <summary>
        /// Counts how many leading segments of the two paths are equal, stopping at the first
        /// difference or at the end of the shorter path. Examples: "a&lt;sep&gt;b&lt;sep&gt;c"
        /// against "a&lt;sep&gt;x" gives 1; "a" against "a&lt;sep&gt;b" also gives 1, so a key
        /// longer than the query still counts when the query is a prefix of it. 0 means the first
        /// segments differ.
        /// </summary>
        private int match(String path, String pathToMatch)
        {
            String[] inputs = path.Split(LumosConstants.NAMING_PATH_SEPERATOR_CHAR);
            String[] knowns = pathToMatch.Split(LumosConstants.NAMING_PATH_SEPERATOR_CHAR);

            int indexMax = Math.Min(inputs.Length, knowns.Length);
            for (int i=0; i<indexMax; i++)
            {
                if (!inputs[i].EqualsIgnoreCase(knowns[i], true))
                    return i;
            }
            return indexMax;
        
        }

    }
}
