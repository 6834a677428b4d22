using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using org.symefen.lumos.Kernel.DMX;
using org.symefen.lumos.Kernel.Naming;
using org.symefen.lumos.Kernel.Resource;
using org.symefen.lumos.Kernel.Run;
using LumosLIB.Tools;

namespace org.symefen.lumos.Kernel.Monitoring
{
    // INFO: The manager for all monitoring infos.
    // A program can register Slots holding for example the FPS. A view can then use these slots to display the FPS.
    //
    /// <summary>
    /// Class to manage the "monitoring" of different process of the kernel. So processes can register there values for monitoring and other modules like an UI can display them.
    /// </summary>
    /// <seealso cref="org.symefen.lumos.Kernel.Monitoring.AbstractMonitoringManager" />
    /// <seealso cref="org.symefen.lumos.Kernel.Run.ILumosManager" />
    public sealed class KernelMonitoringManager : AbstractMonitoringManager, ILumosManager, ILumosService, IConsoleMenuProvider
    {
        /// <summary>
        /// The instance
        /// </summary>
        private static readonly KernelMonitoringManager instance = new KernelMonitoringManager();

        /// <summary>
        /// Initializes a new instance of the <see cref="KernelMonitoringManager"/> class. This forces the singleton pattern.
        /// </summary>
        private KernelMonitoringManager()
        {
        }

        /// <summary>
        /// Gets the instance of this Monitoring Manager.
        /// </summary>
        /// <returns>The Instance</returns>
        public static KernelMonitoringManager getInstance()
        {
            return instance;
        }

        /// <summary>
        /// Gets all monitorSlot strings to display in title.
        /// </summary>
        /// <returns>the monitor slot strings</returns>
        public IEnumerable<Func<string>> getMonitorSlotsTitleFunctions()
        {
            // Both the filter and the formatting are deferred: each function reads the slot's
            // current TitleValue when it is called, not when this list is built. Values are
            // formatted with the invariant culture.
            return MonitorSlots.Where(c => c.DisplayInTitle).Select(m => new Func<string>(() => string.Format(System.Globalization.CultureInfo.InvariantCulture, m.TitleMessage, m.TitleValue)));
        }

        /// <summary>
        /// Gets the name of this Monitoring Manager
        /// </summary>
        protected override string MonitoringManagerName
        {
            get { return "Kernel"; }
        }

        /// <summary>
        /// Gets the resource manager.
        /// </summary>
        /// <value>The resource manager.</value>
        protected override IResourceManager ResourceManager
        {
            // Fully qualified because this property's own name hides the ResourceManager type
            // here.
            get { return org.symefen.lumos.Kernel.Resource.ResourceManager.getInstance(); }
        }

        /// <summary>
        /// Registers the process monitor thread by its run method and a actical name.
        /// Normallty the Kernel Monitoring Manager starts the thread by itselfe.
        /// </summary>
        /// <param name="threadRun">The thread run.</param>
        /// <param name="name">The name of the thread.</param>
        protected override void registerProcessMonitorThreadRun(ThreadStart threadRun, string name)
        {
            // The name set below is what GetRunnableName later returns for this thread, so the
            // thread listing can show it.
            ILumosRunable runable = ThreadManager.getInstance().ProcessAction(ctx => { threadRun(); return false; }, EActionType.THREAD);
            runable.Name = name;
            runable.Start();
        }

        /// <summary>
        /// Registers all console commands.
        /// </summary>
        void IManager.initialize()
        {
            // Console provider and statistic modules are registered before initializeManager runs;
            // shutdown removes them in the reverse order.
            KernelRunManager.getInstance().registerConsoleMenuProvider(this);
            registerStatisticModule(new RuntimeModule());
            registerStatisticModule(new Statistic.DMXValuesSetModule());

            initializeManager();
        }

        /// <summary>
        /// unregisters all console commands.
        /// </summary>
        void IManager.shutdown()
        {
            shutdownManager();

            KernelRunManager.getInstance().deregisterConsoleMenuProvider(this);
        }

        /// <summary>
        /// Returns the List of Dependencies
        /// </summary>
        ReadOnlyCollection<Type> IManager.ManagerDependencies
        {
            get
            {
                List<Type> deps = new List<Type>();
                deps.Add(typeof(KernelRunManager));
                // This is the ResourceManager type, not the property of the same name.
                deps.Add(typeof(ResourceManager));
                return deps.AsReadOnly();
            }
        }

        /// <summary>
        /// starts the service
        /// </summary>
        void org.symefen.lumos.Kernel.Run.IService.startService()
        {
            base.startService();

            // Registered only after the base service has started, and removed before it stops.
            // Lookups through the naming manager therefore reach this manager only while it is
            // running.
            NamingManager.getInstance().registerMapping("KernelMonitoringManager", LookupKernelMonitoringManager);
        }

        /// <summary>
        /// stops the service
        /// </summary>
        void org.symefen.lumos.Kernel.Run.IService.stopService()
        {
            NamingManager.getInstance().deregisterMapping("KernelMonitoringManager");

            base.stopService();
        }

        /// <summary>
        /// Returns the List of Dependencies
        /// </summary>
        ReadOnlyCollection<Type> org.symefen.lumos.Kernel.Run.IService.ServiceDependencies
        {
            get
            {
                return new List<Type>().AsReadOnly();
            }
        }

        /// <summary>
        /// looks up the specified request.
        /// </summary>
        /// <param name="parts">The request.</param>
        /// <param name="pointer">The current pointer.</param>
        /// <returns>
        /// The registered object or null when nothing found
        /// </returns>
        private object LookupKernelMonitoringManager(string[] parts, int pointer)
        {
            // The request ends at this mapping, so the manager itself is returned. A single
            // further part is matched case-insensitively, and anything beyond it is ignored.
            // Unknown parts give null.
            if (parts.Length == pointer)
                return this;
            else if (parts[pointer].EqualsIgnoreCase("DMXValuesPerSecond"))
                return DMXOutputUniverse.getInstance().DMXValuesPerSecond;
            else
                return null;
        }

        /// <summary>
        /// Gets the Menu Name
        /// </summary>
        string IConsoleMenuProvider.MenuDescriptor
        {
            get
            {
                return "Monitoring";
            }
        }

        /// <summary>
        /// Gets an index for sorting the Console Menu Providers (0 = Highest)
        /// </summary>
        int IConsoleMenuProvider.SortIndex
        {
            get
            {
                // 0 sorts this menu first among the providers.
                return 0;
            }
        }

        /// <summary>
        /// Gets the Menu Description
        /// </summary>
        /// <returns>The Menu Description</returns>
        string IConsoleMenuProvider.Menu
        {
            get
            {
                return Environment.NewLine +
                    "status: Prints the status of the Monitoring." + Environment.NewLine +
                    "monitor [n]: Prints the Details for the Monitor with Number [n]." + Environment.NewLine +
                    "statistics: Prints some statistics." + Environment.NewLine +
                    "thread: Prints the Details for the Kernel Threads." + Environment.NewLine +
                    "exit: Return to the main menu." + Environment.NewLine +
                    "help: Prints this help." + Environment.NewLine +
                    Environment.NewLine;
            }
        }

        /// <summary>
        /// Gets the name of the directory for the ConsoleProvider.
        /// </summary>
        /// <returns>The directory</returns>
        string IConsoleMenuProvider.getPwd(string sessionID)
        {
            // Every session gets the same directory.
            return ((IConsoleMenuProvider)this).MenuDescriptor;
        }

        /// <summary>
        /// Processes the input for this ConsoleProvider
        /// </summary>
        /// <param name="inputParts">The full console input string splitted by blanks</param>
        /// <returns>the response</returns>
        string IConsoleMenuProvider.handleInput(string[] inputParts, string sessionID)
        {
            // Assumes at least one input part; inputParts[0] is read without a check.
            switch (inputParts[0].ToLowerInvariant())
            {
                case "status":
                    return printStatus();

                case "monitor":
                    int i;
                    // ElementAtOrDefault yields null when no number follows. A missing or invalid
                    // number, or an unknown slot, falls through to the help text.
                    if (inputParts.ElementAtOrDefault(1).TryConvertToInt32(out i))
                    {
                        MonitorSlot slot = getMonitorSlot(i);
                        if (slot != null)
                            return slot.ToString2() + Environment.NewLine + Environment.NewLine;
                    }
                    break;

                case "statistics":
                    return printStatistics();

                case "thread":
                    return printThreads();
                case "exit":
                    // Null rather than text is returned for exit.
                    return null;

                case "help":
                default:
                    break;
            }
            // Reached by help, by unknown commands and by a failed monitor request.
            return ((IConsoleMenuProvider)this).Menu;
        }

        /// <summary>
        /// Prints the statistic modules.
        /// </summary>
        /// <returns></returns>
        private string printStatistics()
        {
            var modules = StatisticModules;
            // With no modules registered, a message is printed instead of an empty response.
            if (modules.Empty())
            {
                return "No statistics available" + Environment.NewLine + Environment.NewLine;
            }
            var builder = new System.Text.StringBuilder();
            foreach (var module in modules)
            {
                builder.AppendLine(module.ToDisplayString()).AppendLine();
            }
            return builder.ToString();
        }

        /// <summary>
        /// Prints the kernel monitoring status.
        /// </summary>
        /// <returns></returns>
        private string printStatus()
        {
            System.Text.StringBuilder builder = new System.Text.StringBuilder(2048);

            builder.AppendLine();
            builder.AppendLine("MonitorSlots Grouped By User:");
            
            var users = SlotUsers;
            // Header width is the longest user name rounded up to a multiple of 10, but at least
            // 40. Longest 23 gives 30, so 40 is used; longest 47 gives 50. Every header line is
            // then 3 + width characters long.
            int maxuser = (int) Math.Max(Math.Ceiling(users.Select(c => c.Length).DefaultIfEmpty(0).Max() / 10.0) * 10 , 40);
            foreach (var user in users)
            {
                builder.Append("---").Append(user);
                builder.Append('-', maxuser - user.Length).AppendLine();
                foreach(var slot in getMonitorSlots(user))
                    builder.AppendLine(slot.ToString2());
                builder.AppendLine();
            }
            builder.AppendLine();
            string erg = builder.ToString();

            return erg;
        }

        /// <summary>
        /// Prints the Details for the Monitor with Number [n].
        /// </summary>
        private string printMonitor(int n)
        {
            string erg = Environment.NewLine;
            MonitorSlot slot = getMonitorSlot(n);
            if (slot == null)
                erg += "Invalid Monitor Slot!";
            else
            {
                erg += "ID: " + slot.ID + Environment.NewLine;
                erg += "Name: " + slot.Name + Environment.NewLine;
                erg += "Type: " + slot.Type + Environment.NewLine;
                erg += "Value: " + slot.Value.ToString(System.Globalization.CultureInfo.InvariantCulture) + Environment.NewLine;
                erg += "Max: " + slot.Max + Environment.NewLine;
                erg += "Min: " + slot.Min + Environment.NewLine;
            }

            return erg + Environment.NewLine;
        }

        /// <summary>
        /// Prints running Threads.
        /// </summary>
        private string printThreads()
        {
            System.Text.StringBuilder builder = new System.Text.StringBuilder(512);
            builder.AppendLine();

            using (Process p = Process.GetCurrentProcess())
            {
                // First snapshot of each thread's CPU time in ms: total, user and privileged.
                Dictionary<int, double[]> startValues = p.Threads.Cast<ProcessThread>().ToDictionary(c => c.Id, c => new[] { c.TotalProcessorTime.TotalMilliseconds, c.UserProcessorTime.TotalMilliseconds, c.PrivilegedProcessorTime.TotalMilliseconds });
                Stopwatch sw = Stopwatch.StartNew();
                // Sampling window. The console request blocks for about half a second.
                Thread.Sleep(500);
                // Refresh is needed, otherwise the second read returns the cached thread data from
                // the first snapshot.
                p.Refresh();
                sw.Stop();

                // The count comes from the first snapshot, so it includes threads that ended
                // during the window.
                builder.Append("Total Thread Count: ").Append(startValues.Count).AppendLine();
                builder.AppendLine("Threads % Total / User / Priviledged");
                builder.AppendLine("----------------------------------------");
                // Only threads present in both snapshots are listed. Threads started during the
                // window are skipped. Output is in ID order.
                foreach (ProcessThread pt in p.Threads.Cast<ProcessThread>().Where(c => startValues.ContainsKey(c.Id)).OrderBy(c => c.Id))
                {
                    double[] threadStart = startValues[pt.Id];

                    // Share of the measured window. 120 ms of CPU over 500 ms elapsed gives 24,
                    // which is then rounded to 2 places and limited to 0..100.
                    double totalProc = (pt.TotalProcessorTime.TotalMilliseconds - threadStart[0]) / sw.ElapsedMilliseconds * 100;
                    totalProc = Math.Round(totalProc, 2).Limit(0, 100);

                    double userProc = (pt.UserProcessorTime.TotalMilliseconds - threadStart[1]) / sw.ElapsedMilliseconds * 100; 
                    userProc = Math.Round(userProc, 2).Limit(0, 100);

                    double privProc = (pt.PrivilegedProcessorTime.TotalMilliseconds - threadStart[2]) / sw.ElapsedMilliseconds * 100;
                    privProc = Math.Round(privProc, 2).Limit(0, 100);

                    // Threads with no measurable load in all three values are left out.
                    if ((totalProc > 0) || (userProc > 0) || (privProc > 0))
                    {
                        string name = ThreadManager.getInstance().GetRunnableName(pt.Id);

                        // Threads without a registered runnable name are shown by ID only.
                        if (string.IsNullOrEmpty(name))
                            builder.Append("Thread ").Append(pt.Id);
                        else
                            builder.Append(name).Append(" [").Append(pt.Id).Append("]");

                        builder.Append(": ").Append(totalProc).Append(" / ").Append(userProc).Append(" / ").Append(privProc).AppendLine();
                    }
                }

                builder.AppendLine();
                return builder.ToString();
            }
        }
    }
}
