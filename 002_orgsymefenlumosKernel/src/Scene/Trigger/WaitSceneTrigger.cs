/*
 * Fires the next scene after a fixed time, counted either from the start of the previous scene
 * ("wait") or from its end ("follow"). createOrUpdateSceneBag parses the time into milliseconds
 * through a shared TimeConverter. performTriggerScene arms a bag with a start point in 100 ns
 * ticks. A background action started in the constructor then calls Trigger on every cycle until
 * the time has passed, reporting the milliseconds left along the way. CreateTriggerArgs tells the
 * receiver whether the offset is relative or shifted by the fade time.
 */
using org.symefen.lumos.Kernel.PropertyValue.Attachable;
using org.symefen.lumos.Kernel.PropertyValue.Effect;
using org.symefen.lumos.Kernel.Run;
using org.symefen.lumos.Kernel.Scene;
using org.symefen.lumos.Kernel.Scene.Entry;
using org.symefen.lumos.Kernel.Scene.Fade;
using org.symefen.lumos.Kernel.SceneList;
using org.symefen.lumos.Kernel.Time;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Threading;

namespace org.symefen.lumos.Kernel.Scene.Trigger
{
    public class WaitSceneTrigger : AbstractSceneTrigger<long>
    {
        private static readonly TimeConverter TC = new TimeConverter();

        private const int
            TIMER_THREAD_INTERVAL = 10; // Wieso 10ms? Nur so jetzt in den Raum geworfen. Fällt mir nicht gleich was klügeres ein.

        private readonly ILumosRunable triggerThread;

        /// <summary>
        /// Carries the wait time in ms as TriggerValue, the wait or follow kind, and the start
        /// point and reason set when the bag is armed.
        /// </summary>
        class WaitSceneBag : SceneBag<long>
        {
            /// <summary>
            /// Fixed at construction, so switching between wait and follow requires a new bag.
            /// </summary>
            readonly bool wait;
            private long startDelta;
            private ETriggerReason reason = ETriggerReason.UNKNOWN;

            public WaitSceneBag(IScene scene, string name, long triggerValue, bool wait)
                : base (scene, name, triggerValue)
            {
                this.wait = wait;
            }

            public bool Wait
            {
                get { return wait; }
            }

            public override long? TriggerValueNumeric
            {
                get { return TriggerValue; }
            }

            public override ETriggerStyle Style
            {
                // Wait bags report SECOND and follow bags report FOLLOW.
                get { return (Wait) ? ETriggerStyle.SECOND : ETriggerStyle.FOLLOW; }
            }

            public long StartDelta
            {
                get { return startDelta; }
                set { startDelta = value; }
            }

            public ETriggerReason Reason
            {
                get { return reason; }
                set { reason = value; }
            }

            public override string ToString()
            {
                // Formats the milliseconds with the shared converter's "flat" format.
                long timecode = TriggerValue;

                return TC.FormatTime(timecode, "flat");
            }
        }

        public WaitSceneTrigger()
        {
            Enabled = true;

            // Registers triggerThreadRun for repeated calls, so polling starts as soon as the
            // trigger is constructed.
            triggerThread = ThreadManager.getInstance().ProcessAction(triggerThreadRun, EActionType.TRIGGER, 100);
            triggerThread.Name = "WaitSceneTrigger";
            triggerThread.Start();
        }

        public override ReadOnlyCollection<TriggerObject> SupportedExpressions
        {
            get
            {
                var temp = new[]
                {
                    "1s",
                    "200ms",
                    "2m1s",
                    "3h10ms"
                };

                // Both names share one grammar and one set of examples; only the name decides the
                // kind.
                return new List<TriggerObject>
                {
                    new TriggerObject(TC.TimeRegex, "wait", temp),
                    new TriggerObject(TC.TimeRegex, "follow", temp),
                }.AsReadOnly();
            }
        }

        /// <summary>
        /// Rejects other names and times the converter cannot parse. An existing bag of the same
        /// kind is updated in place; a change of kind returns a fresh bag in newOne.
        /// </summary>
        protected override bool createOrUpdateSceneBag(IScene scene, string name, string trigger, SceneBag<long> existing, out SceneBag<long> newOne)
        {
            newOne = null;
            if (!name.Equals("wait") && !name.Equals("follow"))
                return false;

            long waitTime;
            if (!TC.TryParseString(trigger, out waitTime))
                return false;

            bool wait = name.Equals("wait");
            WaitSceneBag wsb = (WaitSceneBag)existing;
            if (wsb == null || !wsb.Wait.Equals(wait))
                newOne = new WaitSceneBag(scene, name, waitTime, wait);
            else
                wsb.TriggerValue = waitTime;

            return true;
        }

        protected override ETriggerAction performTriggerScene(IScene scene, SceneBag<long> bag, ETriggerReason reason, bool isRunning, long? prevSceneOffset, long? prevSceneDuration)
        {
            var wsb = (WaitSceneBag) bag;

            // Set only by SCENELIST_START, or by GO routed to it, and it then forces the bag to
            // start even if it is already running.
            bool firstScene = false;

            switch(reason)
            {
                case ETriggerReason.SCENELIST_START:
                    firstScene = true;
                    // The bag's kind picks the branch: wait counts from the previous scene's
                    // start, follow from its end.
                    if (wsb.Wait)
                        goto case ETriggerReason.SCENE_FADING;
                    else
                        goto case ETriggerReason.SCENE_PLAYING;

                case ETriggerReason.SCENE_FADING:
                    // Apart from a list start, only a non-running wait bag is armed when the scene
                    // begins fading.
                    if ((!isRunning && wsb.Wait) || firstScene)
                    {
                        // Example: prevSceneOffset 10000000 and now 12000000 ticks give StartDelta
                        // 10000000, so 200 ms already count. If the offset is missing or not yet
                        // reached, counting starts now.
                        long time = ActualDelta;
                        log.Debug("Starting Wait Trigger for {0}. Timestamp: {1}, PrevSceneOffset: {2}, PrevSceneDuration: {3}", scene.Name, time, prevSceneOffset, prevSceneDuration);
                        // Wir beginnen am Start der letzen Szene ...
                        // aber nur wenn die Szene größer als die Fadezeit!
                        if (prevSceneOffset.HasValue && time > prevSceneOffset.Value)
                            wsb.StartDelta = prevSceneOffset.Value;
                        else
                            wsb.StartDelta = time;

                        wsb.Reason = reason;
                        return ETriggerAction.RUNNING;
                    }
                    break;

                case ETriggerReason.SCENE_PLAYING:
                    // Apart from a list start, only a non-running follow bag is armed when the
                    // scene starts playing.
                    if ((!isRunning && !wsb.Wait) || firstScene)
                    {
                        // Example: offset 10000000, duration 20000000 and now 35000000 ticks give
                        // StartDelta 30000000, so 500 ms have already passed.
                        long time = ActualDelta;
                        log.Debug("Starting Follow Trigger for {0}. Timestamp: {1}, PrevSceneOffset: {2}, PrevSceneDuration: {3}", 
                            scene.Name, time, prevSceneOffset, prevSceneDuration);
                        // Wir beginnen am Ende der letzen Szene ...
                        // aber nur wenn die Szene größer als die Fadezeit!
                        if (prevSceneOffset.HasValue && prevSceneDuration.HasValue
                            && time > prevSceneOffset.Value + prevSceneDuration.Value)
                            wsb.StartDelta = prevSceneOffset.Value + prevSceneDuration.Value;
                        else
                            wsb.StartDelta = time;
                        // After a goto from GO the stored reason is still GO, which
                        // CreateTriggerArgs uses to fire at offset 0.
                        wsb.Reason = reason;
                        return ETriggerAction.RUNNING;
                    }
                    break;

                case ETriggerReason.GO:
                    // GO on a running bag removes it; otherwise the bag starts as for a list
                    // start.
                    if (isRunning)
                        return ETriggerAction.TRIGGER_REMOVE_RUNNING;

                    goto case ETriggerReason.SCENELIST_START;
            }
            return ETriggerAction.NONE;
        }

        private bool triggerThreadRun(RunContext ctx)
        {
            if (!TriggerThreadRunPredicate)
                return false;

            // Sleeps only on its own thread, giving about 10 ms per poll.
            if(ctx.IsOwnThread)
                Thread.Sleep(TIMER_THREAD_INTERVAL);

            this.Trigger();
            return true;
        }

        public override void Trigger()
        {
            if (RunningScene == null)
                return;

            long time = ActualDelta;
            WaitSceneBag wsb = (WaitSceneBag)RunningScene;
            long startdelta = wsb.StartDelta;

            // A TriggerValue of 1000 ms needs 10000000 ticks since StartDelta.
            if (time - startdelta >= wsb.TriggerValue * TimeSpan.TicksPerMillisecond) // ms -> 100ns
            {
                triggerScene(wsb, true);
                return;
            }

            // Example: 4000000 ticks in with a TriggerValue of 1000 give 400 ms in, 600 ms left
            // and a waitPercent of 0.4.
            long msInWait = (time - startdelta) / TimeSpan.TicksPerMillisecond;
            long msLeft = wsb.TriggerValue - msInWait;
            double waitPercent = (double)msInWait / wsb.TriggerValue;
            // Reports only when the whole-millisecond remaining time differs from the value kept
            // in Tag.
            if (!msLeft.Equals(wsb.Tag))
            {
                wsb.Tag = msLeft;

                informWaitScene(wsb, msLeft, waitPercent);
            }
        }

        private void informWaitScene(WaitSceneBag b, long msLeft, double waitPercent)
        {
            OnSceneWaiting(new WaitEventArgs(msLeft, waitPercent, false, b.Scene.ID, b.Scene.SceneIndex));
        }

        protected override TriggerEventArgs CreateTriggerArgs(SceneBag<long> bag)
        {
            WaitSceneBag wsb = (WaitSceneBag) bag;

            // A GO start fires at once, with offset 0 and ABSOLUTE.
            if (wsb.Reason == ETriggerReason.GO)
                // Bei Go immer gleich triggern
                return new TriggerEventArgs(wsb.Scene.ID, wsb.Scene.SceneIndex, 0, TriggerEventArgs.EOffsetOptions.ABSOLUTE, wsb.Reason);

            long triggerOffset = wsb.TriggerValue * TimeSpan.TicksPerMillisecond; // ms -> 100ns
            // Wait offsets are sent as relative (NONE); follow offsets are shifted by the fade
            // time (PLUS_FADETIME), as described in EOffsetOptions.
            TriggerEventArgs.EOffsetOptions options = (wsb.Wait)
                ? TriggerEventArgs.EOffsetOptions.NONE
                : TriggerEventArgs.EOffsetOptions.PLUS_FADETIME;

            return new TriggerEventArgs(wsb.Scene.ID, wsb.Scene.SceneIndex, triggerOffset, options, wsb.Reason);
        }

        /// <summary>
        /// Elapsed time of the scene list in 100 ns ticks; requires Parent to be an
        /// ISceneContainer.
        /// </summary>
        long ActualDelta
        {
            get { return ((ISceneContainer)Parent).SceneListTimestamp.Timestamp100NanosecondsDelta; }
        }
    }
}
