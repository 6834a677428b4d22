/*
 * Runs an action on one dedicated thread, created in the constructor. Start copies Name, the
 * background flag and Priority onto that thread before starting it, so they must be set first; a
 * Thread can be started only once. The loop in run reuses one RunContext and fills MsSinceLastCall
 * before each call. After each call it hands the call's duration to Monitor, and in its finally it
 * clears Running and raises AfterStop and then Finished.
 */
using System;
using System.Diagnostics;
using System.Threading;
using org.symefen.lumos.Kernel.Run;

namespace org.symefen.lumos.Kernel.Monitoring {
    /// <summary>
    /// Runs an action repeatedly on its own thread until it returns false, Stop is set or it throws
    /// (unless AUTO_RESTART is set).
    /// </summary>
    public class ThreadWrapper : ILumosRunable {
        private readonly Thread thread;
        private Func<RunContext, bool> action;
        private string name;
        /// <summary>
        /// Volatile because run writes it on the worker thread while other threads read it through
        /// Running.
        /// </summary>
        private volatile bool running;

        public event EventHandler BeforeStart;
        public event EventHandler AfterStop;
        public event EventHandler Finished;

        protected ThreadWrapper() {
            thread = new Thread(run);
            Options = ERunnableOptions.DEFAULT;
            Priority = ThreadPriority.Normal;
        }

        public ThreadWrapper(Func<RunContext, bool> action) : this() {
            SetAction(action);
        }

        protected void SetAction(Func<RunContext, bool> action) {
            this.action = action;
        }

        /// <summary>
        /// The intended calls per second, as given by the creator.
        /// </summary>
        public int Frequency { get; set; }

        public int ManagedThreadId {
            get { return thread.ManagedThreadId; }
        }

        /// <summary>
        /// The id of the operating system thread while it runs.
        /// </summary>
        public int ThreadID { get; private set; }

        public string Name {
            get { return name; }
            set { name = value; }
        }

        /// <summary>
        /// The thread's apartment state can only be set before Start.
        /// </summary>
        public ApartmentState AppartmentState {
            get { return thread.GetApartmentState(); }
            set { thread.SetApartmentState(value); }
        }

        public Exception LastException { get; private set; }
        public bool Stop { get; set; }

        public bool Running {
            get { return running; }
        }

        public MonitorSlot Monitor { get; set; }
        public ThreadPriority Priority { get; set; }
        public ERunnableOptions Options { get; set; }
        public ulong RunCounter { get; private set; }

        /// <summary>
        /// Runs the action once on the calling thread.
        /// </summary>
        public void Invoke() {
            // Builds a new context on each call and leaves RunCounter, LastException and Monitor
            // untouched.
            action(new RunContext(true, false));
        }

        public virtual void Start() {
            if (name != null) thread.Name = name;
            thread.IsBackground = (Options & ERunnableOptions.IS_BACKGROUND) != 0;
            thread.Priority = Priority;
            thread.Start();
        }

        public void Abort() {
            Stop = true;
            thread.Abort();
        }

        public void Join() {
            // Joining the current thread would wait forever, so that case returns at once, as does
            // a thread that has already ended.
            if (thread.IsAlive && thread != Thread.CurrentThread) thread.Join();
        }

        public bool ThreadEquals(Thread other) {
            return thread == other;
        }

        private void run() {
            // Recorded on the worker thread itself, because this call returns the id of the
            // calling thread.
            ThreadID = AppDomain.GetCurrentThreadId();
            running = true;
            BeforeStart?.Invoke(this, EventArgs.Empty);
            RunContext ctx = new RunContext(true, true);
            Stopwatch sinceLastCall = Stopwatch.StartNew();
            Stopwatch duration = new Stopwatch();
            try {
                bool again = true;
                // Stop is only checked between calls, so a running action finishes its current
                // call first.
                while (again && !Stop) {
                    // This is the time from the start of the previous call to the start of this
                    // one. It includes the previous call's run time: a call of 30 ms followed
                    // straight by the next gives about 30.
                    ctx.MsSinceLastCall = sinceLastCall.ElapsedMilliseconds;
                    sinceLastCall.Restart();
                    duration.Restart();
                    try {
                        RunCounter++;
                        again = action(ctx);
                        // Cleared after each call that succeeds, so it only holds the failure of
                        // the latest call.
                        LastException = null;
                    } catch (ThreadAbortException e) {
                        LastException = e;
                        // Without ResetAbort the abort would be raised again at the end of this
                        // catch; resetting it lets the loop end normally and the finally events
                        // run.
                        Thread.ResetAbort();
                        again = false;
                    } catch (Exception e) {
                        LastException = e;
                        if ((Options & ERunnableOptions.BREAK_ON_EXCEPTION) != 0 && Debugger.IsAttached) Debugger.Break();
                        // Only with AUTO_RESTART does the loop go on after an exception; otherwise
                        // the failing call is the last.
                        again = (Options & ERunnableOptions.AUTO_RESTART) != 0;
                    }
                    // The duration includes any exception handling above, not just the action.
                    if (Monitor != null) Monitor.SetMonitoringValue(duration.ElapsedMilliseconds);
                }
            } finally {
                running = false;
                AfterStop?.Invoke(this, EventArgs.Empty);
                Finished?.Invoke(this, EventArgs.Empty);
            }
        }

        public override string ToString() {
            return "TW: " + Name;
        }
    }
}
