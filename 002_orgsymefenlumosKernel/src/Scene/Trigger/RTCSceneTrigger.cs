using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using System.Threading;
using org.symefen.lumos.Kernel.Run;

namespace org.symefen.lumos.Kernel.Scene.Trigger
{
    /// <summary>
    /// This trigger fires on the RTC (Real Time Clock - the actual time from the system) setup time
    /// </summary>
    public class RTCSceneTrigger : AbstractSceneTrigger<TimeSpan>
    {
        /// <summary>
        /// Our Pattern for the Time expression in RTC
        /// </summary>
        private static readonly Regex rtcRegex = new Regex("^(([0-1][0-9])|20|21|22|23):([0-5][0-9]):([0-5][0-9])", System.Text.RegularExpressions.RegexOptions.ExplicitCapture);

        /// <summary>
        /// thread which checks the time
        /// </summary>
        private readonly ILumosRunable rtcThread;
        private bool rtcThreadBreaker = false;

        /// <summary>
        /// Normal constructor, enables the trigger and starts the time checking thread
        /// </summary>
        public RTCSceneTrigger()
        {
            Enabled = true;
            // Each instance starts its own polling thread as soon as it is built, including the
            // prototype instances the registry creates during scanning.
            rtcThread = ThreadManager.getInstance().ProcessAction(rtcThreadRun, EActionType.TRIGGER);
            rtcThread.Name = "RTCSceneTrigger";
            rtcThread.Start();
        }

        public override ReadOnlyCollection<TriggerObject> SupportedExpressions
        {
            get
            {
                List<TriggerObject> ret = new List<TriggerObject>();
                ret.Add(new TriggerObject(rtcRegex, "rtc", new string[] { "21:00:10", "08:15:00", "23:59:59" }));
                return ret.AsReadOnly();
            }
        }

        protected override bool createOrUpdateSceneBag(IScene scene, string name, string trigger, SceneBag<TimeSpan> existing, out SceneBag<TimeSpan> newOne)
        {
            newOne = null;
            if (!name.Equals("rtc")) return false;
            Match m = rtcRegex.Match(trigger);
            if (!m.Success) return false;
            TimeSpan ts = TimeSpan.Parse(m.Value);
            if (existing == null) newOne = new RTCSceneBag(scene, name, ts);
            else existing.TriggerValue = ts;
            return true;
        }

        protected override ETriggerAction performTriggerScene(IScene scene, SceneBag<TimeSpan> bag, ETriggerReason reason, bool isRunning, long? prevSceneOffset, long? prevSceneDuration)
        {
            RTCSceneBag sb = (RTCSceneBag)bag;
            switch (reason)
            {
                case ETriggerReason.SCENE_FADING:
                case ETriggerReason.SCENE_PLAYING:
                case ETriggerReason.SCENELIST_START:
                    // For a timed scene, FADING, PLAYING and list start only arm the scene; the
                    // clock decides when it fires.
                    if (!isRunning) return ETriggerAction.RUNNING;
                    break;
                case ETriggerReason.GO:
                    // GO fires a running timed scene right away instead of waiting for the clock.
                    if (isRunning) return ETriggerAction.TRIGGER_REMOVE_RUNNING;
                    break;
            }
            return ETriggerAction.NONE;
        }

        /// <summary>
        /// Rtc Thread predicate
        /// tests whether the RTCThread should run.
        /// </summary>
        /// <returns>true is rtc thread should run</returns>
        private bool rtcThreadRun(RunContext ctx)
        {
            // Returning false tells the thread runner to stop looping once the shared trigger
            // predicate turns false.
            if (!TriggerThreadRunPredicate) return false;
            // The breaker is cleared on every pass, so a stop request only cuts short the current
            // sleep.
            rtcThreadBreaker = false;
            int msWait = RTCTriggerRun();
            //really foul way to break out if requested. :(
            //i know thread hack should not be choosen this way normally...
            for (int duration = msWait; duration > 0 && !rtcThreadBreaker; duration -= 25)
            {
                Thread.Sleep(Math.Min(25, duration));
            }
            return true;
        }

        public override void Trigger()
        {
            RTCTriggerRun();
        }

        /// <summary>
        /// Run the rtc trigger code 
        /// </summary>
        /// <returns>the next time to wait for checking time</returns>
        private int RTCTriggerRun()
        {
            //by default check the time in a defined interval, may be overridden below
            int msWait = 25;
            //Trigger the current Scene by time
            if (RunningScene != null)
            {
                RTCSceneBag rsb = (RTCSceneBag)RunningScene;
                Int64 timeNow = DateTime.Now.TimeOfDay.Ticks / TimeSpan.TicksPerMillisecond;
                // NextDay stops a time already passed today from firing again on every poll; it is
                // set right after firing.
                if (rsb.NowMS <= timeNow && !rsb.NextDay)
                {
                    triggerScene(rsb, true);
                    rsb.NextDay = true;
                }
                else
                {
                    //at least one more time...
                    if (rsb.NowMS > timeNow) rsb.NextDay = false;
                    //check how long to trigger
                    long diffMS = (rsb.NowMS - timeNow);
                    double percentLeft = 0;
                    //next day?
                    if (rsb.NextDay) diffMS += 86400000L;
                    informWaitScene(rsb, diffMS, percentLeft);
                    //calculate the next wait time
                    if (diffMS > 3660000L) msWait = 60000;
                    else if (diffMS > 61000L) msWait = 1000;
                }
            }

            return msWait;
        }

        /// <summary>
        /// informs the GUI about the next trigger action the our scene trigger will do.
        /// </summary>
        /// <param name="b">the scene currently waiting</param>
        /// <param name="msLeft">the ms left until the scene trigger will trigger the current scene</param>
        /// <param name="percentLeft">the percent left until the scene trigger will trigger the current scene</param>
        private void informWaitScene(RTCSceneBag b, long msLeft, double percentLeft)
        {
            OnSceneWaiting(new Fade.WaitEventArgs(msLeft, percentLeft, true, b.Scene.ID, b.Scene.SceneIndex));
        }

        /// <summary>
        /// Creates the TriggerArgs for the EventHandler
        /// </summary>
        /// <param name="bag">the Scene which will be triggered</param>
        /// <returns>TriggerEventArgs for the current bag</returns>
        protected override TriggerEventArgs CreateTriggerArgs(SceneBag<TimeSpan> bag)
        {
            // Unlike beat and manual triggers, the offset passed on is the trigger time of day in
            // ticks.
            long scenesOffset = bag.TriggerValue.Ticks;
            TriggerEventArgs.EOffsetOptions scenesOffsetOption = TriggerEventArgs.EOffsetOptions.ABSOLUTE;
            return new TriggerEventArgs(bag.Scene.ID, bag.Scene.SceneIndex, scenesOffset, scenesOffsetOption);
        }

        /// <summary>
        /// TriggerBag for our RTC implementation
        /// </summary>
        private class RTCSceneBag : SceneBag<TimeSpan>, IComparable<RTCSceneBag>
        {
            /// <summary>
            /// Normal constructor which takes all member to initialize this.
            /// </summary>
            public RTCSceneBag(IScene scene, string name, TimeSpan triggerValue) : base(scene, name, triggerValue) { }

            /// <summary>
            /// the value to trigger is in Milliseconds, so we can overwrite 
            /// this getter to return the correct milliseconds.
            /// </summary>
            public long NowMS { get { return TriggerValue.Ticks / TimeSpan.TicksPerMillisecond; } }

            /// <summary>
            /// this flag gets true if we given this sceneBag a scene trigger in the past.
            /// this allows us to trigger all scenes which we hit with this "time machine"
            /// </summary>
            public bool NextDay { get; set; }

            /// <summary>
            /// we have a RTC Trigger
            /// </summary>
            public override ETriggerStyle Style
            {
                get { return ETriggerStyle.RTC; }
            }

            int IComparable<RTCSceneBag>.CompareTo(RTCSceneBag other)
            {
                return TriggerValue.CompareTo(other.TriggerValue);
            }

            public override string ToString()
            {
                return TriggerValue.ToString();
            }
        }
    }
}
