using System;
using org.symefen.lumos.Kernel.Settings;
using System.Collections.Generic;
using System.Diagnostics;
using org.symefen.lumos.Kernel.Monitoring;
using org.symefen.lumos.Kernel.Exceptions;
using org.symefen.lumos.Kernel.Log;
using LumosLIB.Tools;
using LumosLIB.Kernel.Log;

namespace org.symefen.lumos.Kernel.Run
{
    /// <summary>
    /// Runs registered actions once per cycle on its own thread and sleeps for the rest of the
    /// target cycle time.
    /// </summary>
    class MainProcessRunable : ThreadWrapper
    {
        private static readonly ILumosLog log = LumosLogger.getInstance(typeof(MainProcessRunable));

        private bool _settingsHooked = false;
        private int _targetCycletime;

        public event EventHandler<ExceptionEventArgs> ProcessActionRemoved;

        private readonly List<ActionBag> actions = new List<ActionBag>();
        /// <summary>
        /// One context object is shared by all actions; its settings are changed under the actions
        /// lock so they do not change while a cycle runs.
        /// </summary>
        private readonly DynamicRunContext context = new DynamicRunContext(false, false, EParallelizeMode.RECOMMENDED);
        private int actionCounter = 0;
        private EStartState _startFlag = EStartState.NO;
        
        private readonly object runningLocker = new object();

        #region Monitoring

        private Stopwatch processStopwatch = new Stopwatch();

        #endregion

        /// <summary>
        /// Create a new instance of MainProcessRunable.
        /// </summary>
        public MainProcessRunable()
        {
            this.SetAction(this.processActions);
            TargetFramerate = 30;
        }

        public EParallelizeMode ParallelizeMode
        {
            get { return context.ParallelizeMode; }

            set
            {
                lock (this.actions)
                    context.ParallelizeMode = value;
            }
        }

        public int ParallelDegree
        {
            get { return context.DegreeOfParallelism; }
            set
            {
                lock (this.actions)
                    context.DegreeOfParallelism = value;
            }
        }

        /// <summary>
        /// Framerate is clamped to 10..1000 and stored as cycle time, e.g. 30 fps gives 1000/30 =
        /// 33 ms, so reading it back gives 30.
        /// </summary>
        private int TargetFramerate
        {
            get
            {
                return 1000 / TargetCycletime;
            }

            set
            {
                TargetCycletime = 1000 / LumosTools.Limit(value, 10, 1000);
            }
        }

        private int TargetCycletime
        {
            get { return _targetCycletime; }

            // Clamped to 1..100 ms, which keeps the division in the framerate getter from dividing
            // by zero.
            set { _targetCycletime = LumosTools.Limit(value, 1, 100); }
        }
        
        public MonitorSlot Slot { get; set; }

        /// <summary>
        /// Collection of the current running action (read-only).
        /// </summary>
        public IEnumerable<ILumosRunable> Actions
        {
            get
            {
                // The list is still changed by the run loop, so enumerating this while it runs can
                // throw.
                return this.actions.AsReadOnly();
            }
        }

        /// <summary>
        /// Register a new action to run.
        /// The action must return true at each iteration as long as it should run.
        /// A boolean value of false will remove the action from queue automatically.
        /// </summary>
        /// <param name="type">Type of the new action.</param>
        /// <param name="action">Action function.</param>
        /// <returns>Returns the created ActionBag.</returns>
        public ILumosRunable RegisterAction(EActionType type, Func<RunContext, bool> action)
        {
            lock (this.actions)
            {
                // The counter gives each bag a unique number that breaks ties when sorting, so
                // actions of equal type keep a fixed order.
                ActionBag bag = new ActionBag(type, actionCounter++, action, this);

                bag.StartPressed += Action_StartPressed;
                bag.AbortPressed += Action_AbortPressed;

                this.actions.Add(bag);
                this.actions.Sort();

                // A start that was asked for while no action was registered happens as soon as the
                // first one arrives.
                if (_startFlag == EStartState.START_REQUESTED)
                    PerformStart();

                return bag;
            }
        }

        /// <summary>
        /// Starting with an empty list would make the first cycle end the thread, because the cycle
        /// returns false when no actions remain, so the start is put off until an action is
        /// registered.
        /// </summary>
        public override void Start()
        {
            lock (this.actions)
            {
                if (this.actions.Count == 0)
                {
                    if (_startFlag == EStartState.NO) _startFlag = EStartState.START_REQUESTED;
                }
                else PerformStart();
            }
        }

        private void PerformStart()
        {
            if (_startFlag != EStartState.STARTED)
            {
                base.Start();
                _startFlag = EStartState.STARTED;
            }
        }

        /// <summary>
        /// Process all actions. Actions are processed by their priorities in dereasing sequence.
        /// Remove all actions which return false from queue.
        /// </summary>
        /// <returns>Returns true as long as at least one action remains in the queue or the kernel starts or runs.</returns>
        private bool processActions(RunContext ctx)
        {
            // Retried every cycle until the settings manager is initialized.
            if (!_settingsHooked)
            {
                HookSettings();
            }

            processStopwatch.Reset();
            processStopwatch.Start();

            lock (this.actions)
            {
                // sync with "start"-action
                lock (runningLocker)
                {
                    // Wakes threads blocked in WaitOne, once at the start of each cycle.
                    System.Threading.Monitor.PulseAll(runningLocker);
                }

                // The list is sorted so the highest priority is last; walking backwards runs
                // priorities in decreasing order and lets RemoveAt leave the indexes not yet
                // visited unchanged.
                for (int iAction = this.actions.Count - 1; iAction >= 0; iAction--)
                {
                    ActionBag actionToRun = this.actions[iAction];

                    // skip this action, if it wasn't started
                    if (!actionToRun.Started)
                        continue;

                    // skip this action, if its supposed to stop
                    if (actionToRun.Stop)
                        continue;

                    bool result = actionToRun.Invoke(context);

                    if (result == false)
                    {
                        if (actionToRun.LastException == null)
                            log.Info("Removing Action {0} from Main Runable!", actionToRun.Name);
                        else
                            log.Error("Removing Action {0} from Main Runable because of Exception {1}!", actionToRun.LastException, actionToRun.Name, actionToRun.LastException.Message);

                        // An action that returns false or throws is dropped for good and has to be
                        // registered again to run.
                        this.actions.RemoveAt(iAction);

                        OnProcessActionRemoved(new KernelProcessException(actionToRun.Name, actionToRun.LastException));
                    }
                }

                int timeOut = (int)processStopwatch.ElapsedMilliseconds;
                processStopwatch.Stop();

                if (Slot != null)
                {
                    Slot.SetMonitoringValue(timeOut);
                }

                // Sleeps the rest of the cycle minus a 3 ms margin, e.g. with 33 ms cycle time and
                // 10 ms of work it sleeps 20 ms; waits of 2 ms or less are skipped. The lock is
                // given up while sleeping, so an action can be registered in the meantime.
                timeOut = TargetCycletime - timeOut;
                timeOut -= 3;

                if (timeOut > 2)
                    System.Threading.Monitor.Wait(this.actions, timeOut);

                // The thread can't be started a second time, so while the kernel starts or runs it
                // stays alive with no action, for actions registered later.
                return this.actions.Count > 0 || KernelRunManager.getInstance().KernelStartupOrRunning;
            }
        }

        private void HookSettings()
        {
            if (!SettingsManager.getInstance().IsInitialized)
                return;

            SettingsManager.getInstance().SettingChanged += new SettingEvent(OnSettingChanged);

            TargetFramerate = SettingsManager.getInstance().getSetting<int>(ESettingsType.NORMAL, "RUN.DMX_FRAMERATE", true);
            
            _settingsHooked = true;
        }

        private void OnSettingChanged(object sender, SettingChangedEventArgs args)
        {
            if (args.Type != ESettingsType.NORMAL)
                return;

            string prop = args.SettingsPath;

            if (prop != "RUN.DMX_FRAMERATE")
                return;

            // Assumes the new value is a boxed int; the cast throws otherwise.
            TargetFramerate = (int)args.NewValue;
        }

        /// <summary>
        /// Triggers the event that an Action was removed by itself.
        /// </summary>
        private void OnProcessActionRemoved(KernelProcessException e)
        {
            if (ProcessActionRemoved != null)
                ProcessActionRemoved(this, new ExceptionEventArgs(e));
        }

        /// <summary>
        /// Fires when an action will be started.
        /// </summary>
        private void Action_StartPressed(object sender, EventArgs e)
        {
            this.Start();
        }

        /// <summary>
        /// Fires when an action will be aborted.
        /// </summary>
        private void Action_AbortPressed(object sender, EventArgs e)
        {
        }

        public override string ToString()
        {
            return "MPR: " + this.Name;
        }

        enum EStartState { NO, START_REQUESTED, STARTED }

        /// <summary>
        /// Waits for up to two cycle starts, each wait ending after at most 2 s even if no cycle
        /// runs.
        /// </summary>
        public void WaitOne()
        {
            for (int i = 0; i <= 1; i++)
            {
                lock (runningLocker)
                {
                    System.Threading.Monitor.Wait(runningLocker, 2000);
                }
            }
        }

        /// <summary>
        /// Wraps one registered action with its priority, start and stop state and optional timing.
        /// </summary>
        class ActionBag : IComparable<ActionBag>, ILumosRunable
        {
            private readonly EActionType Type;
            private readonly int Number;
            private readonly Func<RunContext, bool> Action;
            public bool Started = false;
            private readonly ThreadWrapper parent;

            private MonitorSlot monitor;
            private Stopwatch stopwatch;

            public event EventHandler StartPressed;
            public event EventHandler AbortPressed;

            public ActionBag(EActionType type, int number, Func<RunContext, bool> action, ThreadWrapper parent)
            {
                this.Type = type;
                this.Number = number;
                this.Action = action;
                this.parent = parent;
            }

            public bool Running
            {
                get { return parent.Running; }
            }

            /// <summary>
            /// Catches every exception, records it and returns false, which makes the run loop
            /// remove the action.
            /// </summary>
            public bool Invoke(RunContext ctx)
            {
                if (this.stopwatch != null)
                {
                    this.stopwatch.Reset();
                    this.stopwatch.Start();
                }

                try
                {
                    LastException = null;
                    RunCounter++;

                    bool result = Action(ctx);

                    return result;
                }
                catch (Exception e)
                {
                    LastException = e;
                    return false;
                }
                finally
                {
                    if (this.stopwatch != null)
                    {
                        this.stopwatch.Stop();

                        if (monitor != null)
                            this.monitor.SetMonitoringValue(stopwatch.ElapsedMilliseconds);
                    }
                }
            }

            public override string ToString()
            {
                return "AB: " + this.Name;
            }

            /// <summary>
            /// Sorts higher type and later registration first, so the run loop, walking from the
            /// end, runs the lowest type first (scene tick, mixer, then DMX output, the order the
            /// values flow in) and, within one type, the earliest registration first.
            /// </summary>
            public int CompareTo(ActionBag other)
            {
                if (other == null)
                    return 1;

                int cmp = -Type.CompareTo(other.Type);

                if (cmp == 0)
                    cmp = -Number.CompareTo(other.Number);

                return cmp;
            }

            public bool Stop { get; set; }

            /// <summary>
            /// Runs the action directly on the caller's thread with a blocking-free context,
            /// without timing or exception handling.
            /// </summary>
            public void Invoke()
            {
                Action(new RunContext(false, false));
            }

            public Exception LastException
            {
                get;

                private set;
            }

            public string Name
            {
                get;

                set;
            }

            public MonitorSlot Monitor
            {
                get
                {
                    return this.monitor;
                }

                set
                {
                    this.monitor = value;

                    // The stopwatch is created only once a monitor is set, so actions without
                    // monitoring are not timed.
                    if (this.monitor != null && this.stopwatch == null)
                        this.stopwatch = new Stopwatch();
                }
            }

            public System.Threading.ThreadPriority Priority
            {
                get;

                set;
            }

            public ERunnableOptions Options
            {
                get;

                set;
            }

            public ulong RunCounter
            {
                get;

                private set;
            }

            public int ThreadID
            {
                get
                {
                    return this.parent.ThreadID;
                }
            }

            public void Start()
            {
                this.Started = true;
                this.Stop = false;

                if (StartPressed != null)
                    StartPressed(this, EventArgs.Empty);
            }

            public void Abort()
            {
                this.Stop = true;

                if (AbortPressed != null)
                    AbortPressed(this, EventArgs.Empty);
            }

            public void Join()
            {
                throw new InvalidOperationException();
            }


            public bool ThreadEquals(System.Threading.Thread thread)
            {
                return parent.ThreadEquals(thread);
            }
        }
    }
}
