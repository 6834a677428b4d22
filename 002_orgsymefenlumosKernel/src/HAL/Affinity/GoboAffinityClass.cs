/*
 * Computes similarity scores between all pairs of gobo icon images on a low-priority background
 * thread, then turns them into one ordered affinity list per gobo. A run starts on the first
 * initialize and on each project load, unless one is already running or the kernel's correlation
 * mode has the SKIP bit. RedoCorrelation forces a fresh run that does not load stored results.
 * Scores are kept in a repository: it is loaded from earlier runs, pruned of gobos that are no
 * longer found, saved during the run and at its end, and saved again on shutdown. Saved affinity
 * data from a project is applied on a task that waits until the running correlation has cleared
 * its thread field.
 */
using log4net;
using LumosLIB.Kernel.Log;
using LumosLIB.Tools;
using org.symefen.lumos.Kernel.Resource;
using org.symefen.lumos.Kernel.Run;
using org.symefen.lumos.Kernel.Time;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Linq;
using System.Threading;
using System.Timers;
using org.symefen.lumos.Kernel.PropertyType;
using ILog = LumosLIB.Kernel.Log.ILumosLog;
using Timer = System.Timers.Timer;

namespace org.symefen.lumos.Kernel.HAL.Affinity
{
    internal sealed class GoboAffinityClass : AbstractAffinityClass<Gobo>
    {
        private static readonly ILog log = LumosLogger.getInstance(typeof(GoboAffinityClass), true, true);

        /// <summary>
        /// Non-null while a run is active. It is cleared in correlate's finally block, which lets a
        /// new run start and lets the waiting tree load go ahead.
        /// </summary>
        private ILumosRunable correlationThread;

        /// <summary>
        /// Each run creates a new repository, with the GPU flag matching the chosen correlator; it
        /// stays null until the first run reaches that point.
        /// </summary>
        private CorrelationRepository _repo;

		/// <summary>
		/// Set when a run ends, whether it finished, stopped early or threw; starting a new run
		/// does not reset it.
		/// </summary>
		private bool correlationThreadFinished = false;

		public GoboAffinityClass()
        {
            
        }

        public bool IsCorrelationFinished
        {
            get
            {
                return correlationThreadFinished;
            }
        }

        /// <summary>
        /// The correlator's break callback returns true once this is false, so losing the
        /// initialized state stops a run.
        /// </summary>
        private bool IsInitializedForCorrelation
        {
            get { return IsInitialized; }
        }

        public override void initialize()
        {
            if (!IsInitialized)
            {
                base.initialize();
                // Correlation starts only on the first initialize; later calls do nothing.
                DoCorrelation();
            }
        }

        /// <summary>
        /// Forces redoing the correlation from scratch, unless it is already running.
        /// </summary>
        /// <returns>Whether the correlation has been restarted.</returns>
        public bool RedoCorrelation()
        {
            if (correlationThread != null)
                return false;
            // force bypasses the SKIP mode and clean skips loading stored scores, so every pair is
            // recomputed.
            return DoCorrelation(true, true);
        }

        private bool DoCorrelation(bool force = false, bool clean = false)
        {
            if (correlationThread != null)
                return false;

            var runManager = KernelRunManager.getInstance();
            // The run goes ahead if it is forced or if the CorrelationMode flags have no SKIP bit
            // set.
            if (force || (runManager.CorrelationMode & ECorrelationMode.SKIP) == 0)
            {
                // The thread field is assigned before Start, so a caller arriving after this point
                // sees a run in progress.
                correlationThread = ThreadManager.getInstance().ProcessAction(ctx => correlate(ctx, clean), EActionType.THREAD);
                correlationThread.Name = "GoboAffinity-Thread";
                correlationThread.Priority = ThreadPriority.Lowest;
                correlationThread.Start();
                return true;
            }
            log.Info("Skip GoboCorrelation because of the start parameter -correlation skip");
            return false;
        }

        public override void shutdown()
        {
            base.shutdown();
            // Saves whatever scores the repository holds at shutdown; this is skipped if no run
            // ever created a repository.
            _repo?.saveCorrelations();
        }


        public override void loadProject(LumosIOContext context, ELoadTime time)
        {
            base.loadProject(context, time);
            // Loading a project starts a correlation if none is running.
            DoCorrelation();
        }
        public override void loadFromManagedTree(ManagedTreeItem item, LumosIOContext context)
        {
            // Returns at once. The task polls once a second until no correlation thread is set, so
            // the tree is applied only after a running correlation has replaced the affinity
            // lists.
            System.Threading.Tasks.Task.Run(() =>
            {
                while (correlationThread != null)
                    Thread.Sleep(1000);


                base.loadFromManagedTree(item, context);
            });
        }

        private bool correlate(RunContext ctx, bool clean)
        {
            // Waits until kernel startup has finished before doing any work.
            while (KernelRunManager.getInstance().KernelStartup)
                Thread.Sleep(100);
            var start = DateTime.Now;
            ICrosscorrelation crosscorrelation = null;
            var cpuUsage = HALSettings.CorrelateCpuUsage;
            // GPU mode tries the GPU correlator first. Any exception while creating it or its
            // repository falls back to Normal CPU mode, which the next block then sets up.
            if (cpuUsage == ECorrelationCPUUsage.GPU)
            {
                try
                {
                    _repo = new CorrelationRepository(true);
                    crosscorrelation = new CrosscorrelationGPU(HALSettings.CorrelateScaleDelta, HALSettings.CorrelateRotationDelta);
                }
                catch (Exception ex)
                {
                    log.Error("Unable to use GPU for Correlation. Fallback to CPU.: {0}", ex, ex.Message);
                    cpuUsage = ECorrelationCPUUsage.Normal;
                }
            }
            if (cpuUsage != ECorrelationCPUUsage.GPU)
            {
                _repo = new CorrelationRepository(false);
                crosscorrelation = new Crosscorrelation(HALSettings.CorrelateScaleDelta, HALSettings.CorrelateRotationDelta);
            }

            // A clean run starts with an empty repository. Otherwise, a failed load clears the
            // repository, so all pairs get computed again.
            if (!clean)
            {
                // Load old Correlations
                try
                {
                    _repo.loadCorrelations();
                }
                catch (Exception e)
                {
                    log.Warn("Error when loading correlations. New correlations need to be created: {0}", e,
                        e.Message);
                    _repo.clear();
                }
            }

            if (crosscorrelation == null)
            {
                log.Error("Unable to start correlation due to Crosscorrelation being null!");
                return false;
            }
            Timer correlationTimer = null;
            try
            {

                #region Gobo Icon Loading

                // Each gobo resource is decoded and shrunk to 32x32 with nearest-neighbour
                // sampling. A resource that fails to load or decode is logged and left out, and
                // the run goes on.
                var gobos = new Dictionary<Gobo, Image>();
                foreach (var text in ResourceManager.getInstance()
                    .allResources(EResourceDataType.GOBO).Select(c => c.Name))
                {
                    try
                    {
                        var data = ResourceManager.getInstance().loadResource(EResourceDataType.GOBO, text);

                        if (data == null)
                        {
                            log.Warn("Unable to load Gobo {0}!", text);
                            continue;
                        }

                        using (var ms = data.ToMS())
                        {
                            // The gobo key comes from the resource name; if two names give equal
                            // gobos, the later image replaces the earlier one.
                            var gobo = Gobo.FromIconFilename(text);
                            var image = Image.FromStream(ms).Resize(32, 32, InterpolationMode.NearestNeighbor);
                            gobos[gobo] = image;
                        }
                    }
                    catch (Exception e)
                    {
                        log.Error("Exception when loading Gobo {0}: {1}", e, text, e.Message);
                    }
                }

                crosscorrelation.Init(gobos.AsReadOnly(), _repo);
                #endregion

                string cpuUsageString = null;
                // Uses the context's parallelism but leaves one core free, with a floor of one.
                // For example, context 8 on 4 cores gives min(8, 3) = 3, and a single core gives
                // max(1, 0) = 1.
                var degreeOfParallelism = Math.Max(1, Math.Min(ctx.DegreeOfParallelism, Environment.ProcessorCount - 1));
                if (degreeOfParallelism > 1 && cpuUsage == ECorrelationCPUUsage.Normal)
                    cpuUsageString = string.Format(
                                "Using {1} CPU while Correlating, because you have {0}.",
                                Environment.ProcessorCount,
                                degreeOfParallelism);
                else if (cpuUsage == ECorrelationCPUUsage.Force)
                {
                    // Force mode may use every core: the context value is limited to the range 1
                    // to ProcessorCount, so 8 on 4 cores gives 4.
                    degreeOfParallelism = ctx.DegreeOfParallelism.Limit(1, Environment.ProcessorCount);
                    cpuUsageString = string.Format("Using {0} CPU while Correlating, because it is forced by Setting.",
                        degreeOfParallelism);
                }
                var pre = 0;
                var total = 0;
                var last = 0;
                // The break callback lets the correlator stop once this class is no longer
                // initialized; OnlyCorrelation is true when the kernel's mode has any CPU_GPU bit
                // set.
                var status = new CorrelationStatus(cpuUsageString, degreeOfParallelism)
                {
                    BreakCallback =
                        () => !IsInitializedForCorrelation,
                    OnlyCorrelation =
                        (KernelRunManager.getInstance().CorrelationMode &
                         ECorrelationMode.CPU_GPU) != 0
                };

                correlationTimer = new Timer();
                // The first tick comes after 10 s. A tick with no earlier count, or with no
                // progress since the last one, logs counts without an estimate and moves the
                // interval to 60 s.
                correlationTimer.Interval = 10000;
                var lastSaveTime = DateTime.UtcNow;
                correlationTimer.Elapsed += (s, args) =>
                {
                    bool hadLast = last != 0;
                    var count = status.Counter - last;
                    last = status.Counter;
                    if (!hadLast || count <= 0)
                    {
                        log.Info("Kernel is correlating the Gobo Icons.{3}* {0} correlations have already been made." +
                                 "{3}* {1} have been loaded.{3}* {2} in Total.{3}" +
                                 "* Please wait...", status.Counter, pre, total, Environment.NewLine);
                        correlationTimer.Interval = 60000;
                    }
                    else
                    {
                        // The pairs still to do, divided by the pairs done since the last tick,
                        // give the ticks left. After the first tick the interval is 60 s, so these
                        // are minutes. Example: total 110, pre 20, counter 50 and count 10 give
                        // ceil(40/10) = 4.
                        double rest = total - status.Counter - pre;
                        int toMinutes = (int)Math.Ceiling(rest/count);
                        if (toMinutes < 60)
                        {
                            log.Info("Kernel is correlating the Gobo Icons.{3}* {0} correlations have already been made." +
                                     "{3}* {1} have been loaded.{3}* {2} in Total.{3}" +
                                     "* Approximately {4} Minutes.{3}* Please wait...", status.Counter, pre, total,
                                Environment.NewLine, toMinutes);
                        }
                        else
                        {
                            // Estimates of an hour or more are split into hours and minutes, so
                            // 135 prints as 2:15 Hours.
                            int toHours = toMinutes/60;
                            toMinutes = toMinutes%60;
                            log.Info("Kernel is correlating the Gobo Icons.{3}* {0} correlations have already been made." +
                                     "{3}* {1} have been loaded.{3}* {2} in Total.{3}" +
                                     "* Approximately {4}:{5:00} Hours.{3}* Please wait...", status.Counter, pre, total,
                                Environment.NewLine, toHours, toMinutes);
                        }
                    }

                    // At most once every ten minutes, a repository save is chained behind a log
                    // line on the thread pool, so the timer tick does not wait for the write.
                    if (DateTime.UtcNow - lastSaveTime > TimeSpan.FromMinutes(10))
                    {
                        System.Threading.Tasks.Task.Factory.StartNew(() =>
                            log.Info("Saving {0} Correlations....", _repo.Count))
                            .ContinueWith(t => _repo.saveCorrelations())
                            .ContinueWith(t =>
                                log.Info("....Save done")
                            );
                        lastSaveTime = DateTime.UtcNow;
                    }
                };
                correlationTimer.Enabled = true;

                // Pair count used for progress: n gobos give n*n + n, so 10 gobos give 110.
                total = gobos.Count*gobos.Count + gobos.Count;

                // Scores involving gobos that are not among the loaded images are removed before
                // counting what was reused.
                var cleaned = _repo.Cleanup(gobos.Keys);

                if (cleaned > 0)
                    log.Debug("Deleted {0} old Correlations, because Gobo Images were not found!", cleaned);

                // pre is the number of scores already in the repository before new ones are
                // computed; the timer subtracts it from the remaining work.
                pre = _repo.Count;
                crosscorrelation.DoCorrelation(status);


                #region Saving Process

                // If the initialized state was lost during the run, the lists are left as they are
                // and nothing is saved here.
                if (!IsInitializedForCorrelation)
                    return false;


                // All existing lists are removed and one list is rebuilt per gobo. Each list holds
                // every gobo, itself included, that has a stored score against it; pairs without a
                // score are skipped.
                AffinityListsKeys.ForEach(c => removeAffinityList(c));
                foreach (var pair in gobos)
                {
                    var list = new OrderedAffinityList<Gobo>(pair.Key);

                    foreach (var pair2 in gobos)
                    {
                        var x = _repo.GetCorrelation(pair2.Key, pair.Key);
                        if (!x.HasValue)
                        {
                            continue;
                        }

                        list.addAffineObject(pair2.Key, x.Value);
                    }

                    // The order is reset only after all entries are added, and before the list is
                    // registered.
                    list.resetOrder();
                    addAffinityList(list);
                }

                correlationTimer.Enabled = false;
                correlationTimer.Dispose();
                var tsc = new TimeConverter();
                var elapsed = DateTime.Now - start;
                log.Info(
                    "Finished Correlating Gobos in {4}. {0} new Correlations have been made. {1} " +
                    "saved Correlations have been used. {2} Correlations have been deleted. {3} in total.",
                    status.Counter, pre, cleaned,
                    total, tsc.FormatTime((long)elapsed.TotalMilliseconds));

                // The repository is saved at the end only when this run computed new scores.
                if (status.Counter > 0)
                    _repo.saveCorrelations();

                #endregion

                return false;
            }
            finally
            {
				// Runs on every exit, exceptions included. It disposes the correlator if it is
				// disposable, disposes the timer, and clears the thread field last so that a new
				// run may start.
				correlationThreadFinished = true;
				(crosscorrelation as IDisposable)?.Dispose();
				correlationTimer?.Dispose();
				correlationThread = null;
            }
        }
    }
}
