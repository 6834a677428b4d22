/*
 * Keeps a single registry of running work units keyed by managed thread id, including one main
 * process chain created with the singleton. ProcessAction sends scene-ticker, mixer and DMX-output
 * actions into that chain and wraps every other action in its own ThreadWrapper. Lifecycle events
 * from those runnables are logged, and Finished removes them from the registry. Starting the
 * service attaches monitor slots and applies the parallelize mode and degree from settings.
 * Stopping it launches a watchdog that aborts leftovers. PerformOptimizationTask plays all scene
 * lists, measures the DMX frame rate for mode/degree combinations and can persist the best one.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using LumosLIB.Tools;
using System.Collections.ObjectModel;
using org.symefen.lumos.Kernel.Settings;
using org.symefen.lumos.Kernel.Monitoring;
using org.symefen.lumos.Kernel.Project;
using org.symefen.lumos.Kernel.Log;
using org.symefen.lumos.Kernel.DMX;

namespace org.symefen.lumos.Kernel.Run
{
    public sealed class ThreadManager : AbstractManagerAndService, ILumosManager, IManager, ILumosService, IService
    {


        private static readonly ThreadManager instance = new ThreadManager();

        /// <summary>
        /// Every read and write of this dictionary happens under lock on the dictionary itself.
        /// Entries leave only through ThreadFinished, which the shutdown watchdog relies on to see
        /// the registry empty.
        /// </summary>
        private readonly Dictionary<int, ILumosRunable> threads = new Dictionary<int, ILumosRunable>();

        /// <summary>
        /// Read at service start, watched through SettingChanged, and written back by
        /// PerformOptimizationTask.
        /// </summary>
        public static readonly string MAIN_RUNNABLE_MODE_SETTING = "THREAD.MAIN_PROCESS_MODE";

        public static readonly string MAIN_RUNNABLE_DEGREE_SETTING = "THREAD.MAIN_PROCESS_DEGREE";

        private readonly MainProcessRunable mainRunable = new MainProcessRunable();




        private ThreadManager()
        {
            // The main chain is registered before any other runnable can exist and gets the same
            // lifecycle handlers, so its Finished also removes it.
            threads.Add(this.mainRunable.ManagedThreadId, mainRunable);
            this.mainRunable.Name = "Main-Process-Chain";
            this.mainRunable.BeforeStart += this.BeforeThreadStart;
            this.mainRunable.AfterStop += this.AfterThreadStop;
            this.mainRunable.Finished += this.ThreadFinished;
            this.mainRunable.ProcessActionRemoved += this.ProcessActionRemoved;
        }



        public static ThreadManager getInstance()
        {
            return instance;
        }



        public void MainProcessWaitOne()
        {
            mainRunable.WaitOne();
        }


        /// <summary>
        /// Führt eine Aktion aus und gibt diese zurück. Bei Mainprozess-Actions wird diese im Scheduling-Mechanismus ausgeführt
        /// </summary>
        public ILumosRunable ProcessAction(Func<RunContext, bool> action, EActionType type = EActionType.THREAD, int actionFrequency = 0)
        {
            lock (this.threads)
            {
                // These three action types never get their own thread; actionFrequency is ignored
                // for them and the chain's registration result is returned.
                if (type == EActionType.SCENE_TICKER || type == EActionType.MIXER || type == EActionType.DMX_OUTPUT)
                {
                    return this.mainRunable.RegisterAction(type, action);
                }
                ThreadWrapper thread = new ThreadWrapper(action);
                thread.Frequency = actionFrequency;
                thread.BeforeStart += this.BeforeThreadStart;
                thread.AfterStop += this.AfterThreadStop;
                thread.Finished += this.ThreadFinished;
                // The indexer is used rather than Add, so a wrapper reporting an id already
                // present replaces that entry instead of throwing.
                this.threads[thread.ManagedThreadId] = thread;
                return thread;
            }
        }




        /// <summary>
        /// Listet alle Threads auf, welche bisher gestartet, aber noch nicht beendet wurden
        /// </summary>
        public IEnumerable<ILumosRunable> Runnables
        {
            get
            {
                lock (threads)
                {
                    // Returns a copy taken under the lock, so callers can enumerate it while
                    // threads start and finish.
                    return threads.Values.ToList().AsReadOnly();
                }
            }
        }


        /// <summary>
        /// Holt den Namen zur ThreadId aus den aktiven Threads
        /// </summary>
        public String GetRunnableName(int id)
        {
            lock (threads)
            {
                // This matches on ThreadID rather than the dictionary key, so several runnables
                // can match; their names are joined with '#', and null means none matched.
                List<string> names = threads.Values.Where(c => c.ThreadID == id).Select(c => c.Name).ToList();
                if (names.Count > 0)
                    return names.Implode("#");
                else
                    return null;
            }
        }

        /// <summary>
        /// Blocks the caller for at least 25 seconds plus 10 seconds per measuring round. With
        /// setSettings false it measures the current settings for 51 rounds and changes nothing.
        /// With true it starts at ALLOWED with degree 1 and raises the degree while it pays off. It
        /// then retries RECOMMENDED from degree 1, and finally stores and applies the best
        /// combination.
        /// </summary>
        public void PerformOptimizationTask(bool setSettings)
        {
            Thread.Sleep(15000);
            List<double> values = new List<double>();
            int degree = setSettings ? 1 : mainRunable.ParallelDegree;
            EParallelizeMode mode = setSettings ? EParallelizeMode.ALLOWED : mainRunable.ParallelizeMode;

            Dictionary<EParallelizeMode, List<Pair<int, double>>> results = new Dictionary<EParallelizeMode, List<Pair<int, double>>>();

            log.Info("Starting Optimization.");
            // At least one GUI scene list is required as test load; the method returns before
            // anything is played.
            if (((IGUISceneListManager)SceneListManager.getInstance()).GUISceneLists.Count == 0)
            {
                log.Warn("TestScenelist was not found in Project!");
                return;
            }

            // Every scene list is played so the DMX output has real work during the measurements;
            // they are stopped at the end.
            foreach (var sceneList in SceneListManager.getInstance().SceneLists)
            {
                sceneList.play();
                log.Info("Started TestScenelist: {0}", sceneList.Name);
            }

            Thread.Sleep(5000);
            bool breaker = false;
            int sum = 0;
            while (!breaker)
            {

                if (!results.ContainsKey(mode))
                    results[mode] = new List<Pair<int, double>>();

                values.Clear();
                if (setSettings)
                {
                    mainRunable.ParallelizeMode = mode;
                    mainRunable.ParallelDegree = degree;
                    log.Info("Optimizing Settings Mode: {0}, Degree: {1}", mode, degree);
                }
                // Takes one frame-rate sample per second. A NaN sample repeats the iteration
                // instead of counting, so the average is always over exactly 10 valid samples.
                for (int i = 0; i < 10; i++)
                {
                    Thread.Sleep(1000);
                    double val = DMXOutputUniverse.getInstance().DMXFrameRate;
                    if (!Double.IsNaN(val))
                        values.Add(val);
                    else
                        i--;
                }
                double result = values.Average();
                log.Info("Result for Mode: {0}, Degree: {1} is: {2:0.00}", mode, degree, result);

                if (setSettings)
                {
                    List<Pair<int, double>> modes = results[mode];
                    modes.Add(Pair.Create(degree, result));

                    if (modes.Count == 1) degree++;
                    else
                    {
                        // Percentage change from the previous degree in the same mode. For
                        // example, 40 then 43 frames gives (43/40 - 1) * 100 = 7.5, so the degree
                        // is raised again.
                        double diff = ((modes[modes.Count - 1].Right / modes[modes.Count - 2].Right) - 1) * 100;

                        log.Info("Result is {0:0.00}% different from previous.", diff);
                        if (diff >= 5)
                        {
                            log.Debug("Optimization found. Increasing Degree.");
                            degree++;
                        }
                        else
                        {
                            // Without a 5% gain, the degree still rises until it reaches the
                            // processor count, so every degree up to that count is measured.
                            if (degree < Environment.ProcessorCount)
                            {
                                log.Debug("Not optimization, but Degree is lower then Processor Count {0}. Increasing Degree.", Environment.ProcessorCount);
                                degree++;
                            }
                            else
                            {
                                // Each mode is explored once: ALLOWED hands over to RECOMMENDED at
                                // degree 1, and the search ends after RECOMMENDED stops improving.
                                if (mode == EParallelizeMode.ALLOWED)
                                {
                                    log.Debug("Not optimization. Switching Mode.");
                                    mode = EParallelizeMode.RECOMMENDED;
                                    degree = 1;
                                }
                                else
                                {
                                    log.Debug("No optimization. Breaking up.");
                                    breaker = true;
                                }
                            }
                        }
                    }
                }
                else
                {
                    sum++;
                    // Only used when setSettings is false: the loop ends after the 51st round.
                    if (sum > 50)
                        breaker = true;
                }
            }

            if (setSettings)
            {
                double? bestResult = null;
                // Walks modes in enum value order and degrees ascending; the first measurement
                // always becomes the best. A later one replaces it if it is at least 5% better, or
                // any amount better while its degree is within the processor count. With 8
                // processors and a best of 40, degree 2 at 41 (+2.5%) wins, while degree 10 at
                // 41.5 (+1.2% over 41) does not.
                foreach (var result in results.OrderBy(c => c.Key))
                {
                    foreach (var degrees in result.Value.OrderBy(c => c.Left))
                    {
                        if (bestResult != null)
                        {
                            var diff = ((degrees.Right / bestResult.Value - 1) * 100);

                            bool update = diff >= 5 || (degrees.Left <= Environment.ProcessorCount && diff > 0);

                            if (!update) continue;
                        }

                        bestResult = degrees.Right;
                        mode = result.Key;
                        degree = degrees.Left;

                    }

                }

                log.Info("Best Performance with following Settings: Mode {0}, Degree {1}, Frames {2:0.00}", mode, degree, bestResult);
                // Stored so the chosen values are used again at the next service start.
                SettingsManager.getInstance().setSetting(ESettingsType.VALUE, ThreadManager.MAIN_RUNNABLE_MODE_SETTING, mode.ToString());
                SettingsManager.getInstance().setSetting(ESettingsType.VALUE, ThreadManager.MAIN_RUNNABLE_DEGREE_SETTING, degree);
                // Also applied directly, so the new settings take effect immediately for the
                // running chain.
                mainRunable.ParallelizeMode = mode;
                mainRunable.ParallelDegree = degree;


                log.Info("Best Performance written to Settings. Settings are applied.");
            }

            // The final sleep gives the stopped scene lists time to wind down before the caller
            // continues.
            foreach (var sceneList in SceneListManager.getInstance().SceneLists)
                sceneList.stop();
            Thread.Sleep(5000);
        }


        /// <summary>
        /// Raised after the user notification when the main chain reports a removed action; the
        /// argument carries that action's exception.
        /// </summary>
        public event EventHandler<ExceptionEventArgs> MainProcessActionRemoved;

        private void BeforeThreadStart(object sender, EventArgs args)
        {
            lock (this.threads)
            {
                // The sender must be a ThreadWrapper or the cast throws; an id missing from the
                // registry only produces a warning.
                ThreadWrapper thread = (ThreadWrapper)sender;
                if (threads.ContainsKey(thread.ManagedThreadId))
                    log.Debug("Thread {0} started in Appartment State {1}.", thread.Name, thread.AppartmentState);
                else
                    log.Warn("Unknown Thread with ID {0} started in AppartmentState {1}.", thread.ManagedThreadId, thread.AppartmentState);
            }
        }

        private void AfterThreadStop(object sender, EventArgs args)
        {
            lock (this.threads)
            {
                // The log level is chosen from three things: whether the thread is registered,
                // whether LastException is set, and whether IGNORE_EXCEPTION is among its options.
                // An ignored exception is logged like a normal exit, at info for registered
                // threads and warn for unknown ones.
                ThreadWrapper thread = (ThreadWrapper)sender;
                if (threads.ContainsKey(thread.ManagedThreadId))
                    if (thread.LastException == null)
                        log.Info("Thread {0} exited ThreadStart-Method normally.", thread.Name);
                    else
                        if ((thread.Options & ERunnableOptions.IGNORE_EXCEPTION) == ERunnableOptions.IGNORE_EXCEPTION)
                        log.Info("Thread {0} exited ThreadStart-Method with Exception: {1}", thread.Name, thread.LastException.Message);
                    else
                        log.Error("Thread {0} exited ThreadStart-Method with Exception: {1}", thread.LastException, thread.Name, thread.LastException.Message);
                else
                    if (thread.LastException == null)
                    log.Warn("Unknown Thread with ID {0} / {1} exited ThreadStart-Method normally.", thread.ManagedThreadId, thread.Name);
                else
                        if ((thread.Options & ERunnableOptions.IGNORE_EXCEPTION) == ERunnableOptions.IGNORE_EXCEPTION)
                    log.Warn("Unknown Thread with ID {0} / {1} exited ThreadStart-Method with Exception: {2}", thread.ManagedThreadId, thread.Name, thread.LastException.Message);
                else
                    log.Error("Unknown Thread with ID {0} / {1} exited ThreadStart-Method with Exception: {2}", thread.LastException, thread.ManagedThreadId, thread.Name, thread.LastException.Message);
            }
        }

        private void ThreadFinished(object sender, EventArgs args)
        {
            lock (this.threads)
            {
                ThreadWrapper thread = (ThreadWrapper)sender;
                // Remove both drops the entry and reports whether it was registered, so the check
                // and the removal happen in one step.
                if (threads.Remove(thread.ManagedThreadId))
                    log.Info("Thread {0} finished.", thread.Name);
                else
                    log.Warn("Unknown Thread with ID {0} finished.", thread.ManagedThreadId);
            }
        }

        private void ProcessActionRemoved(object sender, ExceptionEventArgs e)
        {
            string error = "Due to a fatal error the Kernel has stopped working. Save your Project, investigate Logs and inform BrisaBex Team!";
            KernelLogManager.getInstance().sendUserNotification(error, System.Diagnostics.EventLogEntryType.Error);
            if (MainProcessActionRemoved != null)
                MainProcessActionRemoved.Invoke(this, e);
        }


        void IManager.initialize()
        {
            this.initializeManager();
        }

        void IManager.shutdown()
        {
            this.shutdownManager();
        }

        /// <summary>
        /// No manager has to be initialized before this one.
        /// </summary>
        ReadOnlyCollection<Type> IManager.ManagerDependencies { get { return new List<Type>().AsReadOnly(); } }


        /// <summary>
        /// Monitor slots are created only for the chain and for the actions it holds at this
        /// moment. Actions registered later get no slot from here.
        /// </summary>
        void IService.startService()
        {
            base.startService();


            SettingsManager.getInstance().SettingChanged += this.ThreadManager_SettingChanged;

            MonitorSlot slot = KernelMonitoringManager.getInstance().getMonitorSlot(
                "ThreadManager",
                "Process Chain Time",
                EMonitorSlotType.TIME);

            slot.UseAverage = true;
            this.mainRunable.Slot = slot;

            foreach (ILumosRunable runable in this.mainRunable.Actions)
            {
                slot = KernelMonitoringManager.getInstance().getMonitorSlot(
                    "ThreadManager",
                    "Process Time: " + runable.Name,
                    EMonitorSlotType.TIME);
                slot.UseAverage = true;
                runable.Monitor = slot;

            }

            // Passing null makes both setters read the stored settings instead of using a given
            // value.
            var mode = SetParallelizeMode(null);
            var degree = SetParallelizeDegree(null);

            log.Info("Running Main-Processing-Chain with Mode: {0}, Degree {1}", mode, degree);

        }

        void IService.stopService()
        {
            // Unsubscribing first keeps setting changes from reconfiguring the chain while the
            // service stops.
            SettingsManager.getInstance().SettingChanged -= this.ThreadManager_SettingChanged;

            base.stopService();
            Thread t = new Thread(this.ShutdownWatchdogRun);
            // As a background thread the watchdog does not keep the process alive.
            t.IsBackground = true;
            t.Name = "Shutdown-Watchdog";
            t.Start();
        }

        /// <summary>
        /// Both are used in startService: the monitoring manager for slots and the settings manager
        /// for the stored mode and degree.
        /// </summary>
        ReadOnlyCollection<Type> IService.ServiceDependencies { get { return new List<Type> { typeof(KernelMonitoringManager), typeof(SettingsManager) }.AsReadOnly(); } }



        /// <summary>
        /// Polls every 5 seconds and ends once the registry is empty. After the 25th poll, about
        /// 125 seconds, every remaining runnable is aborted on each further poll.
        /// </summary>
        private void ShutdownWatchdogRun()
        {

            int sleeps = 0;
            while (true)
            {
                Thread.Sleep(5000);
                lock (this.threads)
                {


                    if (threads.Count == 0)
                    {
                        log.Debug("Watchdog finished!");
                        return;
                    }


                    log.Debug("Following Threads still running:" + Environment.NewLine +
                        this.threads.Values.Select(c => c.Name).Implode(Environment.NewLine) + Environment.NewLine);
                }
                if (++sleeps > 24)
                {
                    lock (this.threads)
                    {
                        log.Debug("Aborting Threads!");
                        // Iterates a copy so the registry can change while threads are being
                        // aborted.
                        foreach (var thread in this.threads.Values.ToList())
                        {
                            log.Debug("Aborting {0}", thread.Name);
                            thread.Abort();
                        }

                    }
                }
            }

        }


        /// <summary>
        /// New values are applied on the thread pool, not on the thread raising the event. NewValue
        /// is cast to int or string to match the setting.
        /// </summary>
        void ThreadManager_SettingChanged(object sender, SettingChangedEventArgs args)
        {
            if (ThreadManager.MAIN_RUNNABLE_DEGREE_SETTING.Equals(args.SettingsPath))
                ThreadPool.QueueUserWorkItem((o) => SetParallelizeDegree((int)args.NewValue));
            else if (ThreadManager.MAIN_RUNNABLE_MODE_SETTING.Equals(args.SettingsPath))
                ThreadPool.QueueUserWorkItem((o) => SetParallelizeMode((string)args.NewValue));
            return;
        }



        /// <summary>
        /// A null argument reads the stored setting. Parsing ignores case, and any failure in
        /// reading or parsing falls back to ALLOWED.
        /// </summary>
        private EParallelizeMode SetParallelizeMode(string mode)
        {
            EParallelizeMode EParallelizeMode;

            try
            {
                string value = mode ?? SettingsManager.getInstance().getSetting<string>(ESettingsType.VALUE, ThreadManager.MAIN_RUNNABLE_MODE_SETTING, true);
                EParallelizeMode = (EParallelizeMode)Enum.Parse(typeof(EParallelizeMode), value, true);
            }
            catch
            {
                EParallelizeMode = EParallelizeMode.ALLOWED;
            }

            mainRunable.ParallelizeMode = EParallelizeMode;



            log.Debug("Running Main-Processing-Chain with Mode: {0}", EParallelizeMode);

            return EParallelizeMode;
        }

        /// <summary>
        /// Unlike the mode setter there is no fallback, so a failure to read the setting propagates
        /// to the caller.
        /// </summary>
        private int SetParallelizeDegree(int? degree)
        {
            int value = degree ?? SettingsManager.getInstance().getSetting<int>(ESettingsType.VALUE, ThreadManager.MAIN_RUNNABLE_DEGREE_SETTING,true);
            mainRunable.ParallelDegree = value;

            
            log.Debug("Running Main-Processing-Chain with Degree: {0}", value);

            return value;

        }

        /// <summary>
        /// Returns 0 until startService has assigned the chain's slot, and the slot's averaged time
        /// afterwards.
        /// </summary>
        public double MainRunableCycletime
        {
            get
            {
                if (this.mainRunable.Slot == null)
                    return 0;
                else
                    return this.mainRunable.Slot.Value;
            }
        }

    }

    public class ExceptionEventArgs : EventArgs
    {


        public readonly Exception Error;

        public ExceptionEventArgs(Exception e){
            Error = e;
        }

    }
}
