/*
 * Fires the next scene once the effects of the previous scene have run a set number of times: the
 * trigger value n is multiplied by the shortest effect period found in the previous scene.
 * performTriggerScene arms a bag by storing a start point and the reason. A background action
 * started in the constructor then calls Trigger on every cycle. Trigger either fires the bag
 * through triggerScene once the wait has passed, or raises a waiting event with the milliseconds
 * left. CreateTriggerArgs builds the offset sent with the fired trigger. Times read from the
 * parent container are 100 ns ticks, while WaitTime and TriggerValue are treated as milliseconds.
 */
using org.symefen.lumos.Kernel.PropertyValue.Attachable;
using org.symefen.lumos.Kernel.PropertyValue.Attachable.Adapter;
using org.symefen.lumos.Kernel.PropertyValue.Effect;
using org.symefen.lumos.Kernel.Run;
using org.symefen.lumos.Kernel.Scene;
using org.symefen.lumos.Kernel.Scene.Entry;
using org.symefen.lumos.Kernel.Scene.Fade;
using org.symefen.lumos.Kernel.SceneList;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;

namespace org.symefen.lumos.Kernel.Scene.Trigger
{
    public class PlayOnceTrigger : AbstractSceneTrigger<long>
    {
        /// <summary>
        /// Accepts 1 to 10 digits with no leading zero, so zero and negative counts never match.
        /// The largest value, 9999999999, still fits the long parsed in createOrUpdateSceneBag.
        /// </summary>
        private static readonly Regex shootRegex = new Regex(@"^[1-9][0-9]{0,9}$", RegexOptions.ExplicitCapture);

        private const int
            TIMER_THREAD_INTERVAL = 10; // Wieso 10ms? Nur so jetzt in den Raum geworfen. Fällt mir nicht gleich was klügeres ein.

        readonly ILumosRunable triggerThread;

        /// <summary>
        /// Per-scene state for one "one shoot" trigger: the effects of the preceding scene, the
        /// repetition count in TriggerValue, and the start point and reason set when the bag is
        /// armed.
        /// </summary>
        class PlayOnceSceneBag : SceneBag<long>
        {
            private long startDelta;

            public long SingleShootDuration
            {
                get
                {
                    // Shortest PeriodicTime among the collected effects, truncated to long; it is
                    // 0 when the previous scene has no effects or when this is the first scene in
                    // the list.
                    return (effects.Count > 0)
                        ? (long)effects.Min(e => e.PeriodicTime)
                        : 0;
                }
            }

            /// <summary>
            /// Milliseconds to wait: a shortest period of 500 and a trigger value of 3 give 1500.
            /// With no effects it is 0, so the elapsed-time test in Trigger needs no ticks at all.
            /// </summary>
            public long WaitTime { get { return SingleShootDuration*TriggerValue; } }

            public override ETriggerStyle Style
            {
                get { return ETriggerStyle.NONE; }
            }

            private readonly ICollection<IPropertyValueEffect> effects;
            private ETriggerReason reason = ETriggerReason.UNKNOWN;

            public PlayOnceSceneBag(IScene scene, string name, long triggerValue) : base(scene, name, triggerValue)
            {
                List<IPropertyValueEffect> l = new List<IPropertyValueEffect>();
                // The first scene has no predecessor, so its effect list stays empty.
                if (scene.SceneIndex != 0)
                {
                    // Requires the scene's container to be an ISceneList; any other container
                    // makes this cast throw.
                    var prevScene = ((ISceneList)scene.SceneContainer).Scenes[scene.SceneIndex - 1];
                    foreach (ISceneEntry e in prevScene.SceneEntrys)
                    {
                        // Only effects nested inside adapter filters of the previous scene's
                        // property values are collected; other filters add nothing.
                        l.AddRange(e.PropertyValue.ValueFilter.OfType<IPropertyValueFilterAdapter>().SelectMany(c => c.OfType<IPropertyValueEffect>()));
                    }
                }

                // The list is gathered once, here; a later TriggerValue update through
                // createOrUpdateSceneBag keeps these same effects.
                effects = l.AsReadOnly();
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
                return TriggerValue.ToString();
            }
        }

        public PlayOnceTrigger()
        {
            Enabled = true;

            // The registered action calls triggerThreadRun repeatedly, so the trigger is enabled
            // and polling as soon as it is constructed.
            triggerThread = ThreadManager.getInstance().ProcessAction(triggerThreadRun, EActionType.TRIGGER, 100);
            triggerThread.Name = "PlayOnceTrigger";
            triggerThread.Start();
        }

        public override ReadOnlyCollection<TriggerObject> SupportedExpressions
        {
            get
            {
                var temp = new[]
                {
                    "1",
                    "2",
                    "3",
                    "4"
                };

                return new List<TriggerObject>
                {
                    new TriggerObject(shootRegex, "one shoot", temp)
                }.AsReadOnly();
            }
        }

        /// <summary>
        /// Handles only the "one shoot" name with text matching shootRegex. An existing bag is
        /// updated in place and newOne stays null; otherwise a new bag is returned in newOne.
        /// </summary>
        protected override bool createOrUpdateSceneBag(IScene scene, string name, string trigger,
            SceneBag<long> existing, out SceneBag<long> newOne)
        {
            newOne = null;
            if (!name.Equals("one shoot"))
                return false;

            Match match = shootRegex.Match(trigger);
            if (!match.Success)
                return false;

            long num = Convert.ToInt64(match.Value);
            // Throws InvalidCastException if the existing bag belongs to another trigger type.
            PlayOnceSceneBag psb = (PlayOnceSceneBag) existing;
            if (psb == null)
                newOne = new PlayOnceSceneBag(scene, name, num);
            else
                psb.TriggerValue = num;

            return true;
        }

        /// <summary>
        /// RUNNING arms the bag with a start point, TRIGGER_REMOVE_RUNNING drops a running wait on
        /// GO, and NONE leaves the bag as it is.
        /// </summary>
        protected override ETriggerAction performTriggerScene(IScene scene, SceneBag<long> bag, ETriggerReason reason, bool isRunning, long? prevSceneOffset, long? prevSceneDuration)
        {
            var psb = (PlayOnceSceneBag) bag;

            // Kept true, so SCENELIST_START, and GO routed through it, always continue in the
            // SCENE_FADING case.
            bool firstScene = true;

            switch(reason)
            {
                case ETriggerReason.SCENELIST_START:
                    if (firstScene)
                        goto case ETriggerReason.SCENE_FADING;
                    else
                        goto case ETriggerReason.SCENE_PLAYING;

                case ETriggerReason.SCENE_FADING:
                    if (!isRunning && firstScene)
                    {
                        // Counting starts at the previous scene's offset when that lies before
                        // now, so time already spent there counts. For example, offset 5000000 and
                        // now 7000000 ticks give StartDelta 5000000, i.e. 200 ms already elapsed.
                        // Otherwise counting starts now.
                        long time = ActualDelta;
                        log.Debug("Starting PlayOnce Trigger for {0}. Timestamp: {1}, PrevSceneOffset: {2}, PrevSceneDuration: {3}", scene.Name, time, prevSceneOffset, prevSceneDuration);
                        // Wir beginnen am Start der letzen Szene ...
                        // aber nur wenn die Szene größer als die Fadezeit!
                        if (prevSceneOffset.HasValue && time > prevSceneOffset.Value)
                            psb.StartDelta = prevSceneOffset.Value;
                        else
                            psb.StartDelta = time;

                        // Stored for CreateTriggerArgs; after the goto from GO the value is still
                        // GO.
                        psb.Reason = reason;
                        return ETriggerAction.RUNNING;
                    }
                    break;

                case ETriggerReason.SCENE_PLAYING:
                    if (!isRunning && !firstScene)
                    {
                        long time = ActualDelta;
                        log.Debug(
                            "Starting Follow Trigger for {0}. Timestamp: {1}, PrevSceneOffset: {2}, PrevSceneDuration: {3}",
                            scene.Name, time, prevSceneOffset, prevSceneDuration);
                        // Wir beginnen am Ende der letzen Szene ...
                        // aber nur wenn die Szene größer als die Fadezeit!
                        if (prevSceneOffset.HasValue && prevSceneDuration.HasValue
                            && time > prevSceneOffset.Value + prevSceneDuration.Value)
                            psb.StartDelta = prevSceneOffset.Value + prevSceneDuration.Value;
                        else
                            psb.StartDelta = time;

                        psb.Reason = reason;
                        return ETriggerAction.RUNNING;
                    }
                    break;

                // A GO while waiting removes the running wait; otherwise the bag is armed as for a
                // scene-list start.
                case ETriggerReason.GO:
                    if (isRunning)
                        return ETriggerAction.TRIGGER_REMOVE_RUNNING;

                    goto case ETriggerReason.SCENELIST_START;
            }
            return ETriggerAction.NONE;
        }

        private bool triggerThreadRun(RunContext ctx)
        {
            // Returns false without triggering once TriggerThreadRunPredicate is off.
            if (!TriggerThreadRunPredicate)
                return false;

            // Sleeps only when running on its own thread, giving a poll interval of about 10 ms.
            if(ctx.IsOwnThread)
                Thread.Sleep(TIMER_THREAD_INTERVAL);

            this.Trigger();
            return true;
        }

        /// <summary>
        /// Polling step: fires the running bag once its wait has elapsed, and otherwise reports the
        /// progress.
        /// </summary>
        public override void Trigger()
        {
            if (RunningScene == null)
                return;

            long time = ActualDelta;
            PlayOnceSceneBag psb = (PlayOnceSceneBag)RunningScene;
            long startdelta = psb.StartDelta;

            // WaitTime is in ms and ActualDelta in 100 ns ticks, so a WaitTime of 1500 needs
            // 15000000 ticks since StartDelta.
            if (time - startdelta >= psb.WaitTime * TimeSpan.TicksPerMillisecond) // ms -> 100ns
            {
                triggerScene(psb, true);
                return;
            }

            // Example: 5000000 ticks elapsed with a WaitTime of 1500 give 500 ms in, 1000 ms left
            // and an elapsedFraction of about 0.333.
            long msInTrigger = (time - startdelta) / TimeSpan.TicksPerMillisecond;
            long msLeft = psb.WaitTime - msInTrigger;
            double elapsedFraction = (double)msInTrigger / psb.WaitTime;
            // Tag holds the last reported remaining time, so a waiting event is raised only when
            // the whole-millisecond value changes.
            if (!msLeft.Equals(psb.Tag))
            {
                psb.Tag = msLeft;

                informWaitScene(psb, msLeft, elapsedFraction);
            }
        }

        private void informWaitScene(PlayOnceSceneBag b, long msLeft, double elapsedFraction)
        {
            OnSceneWaiting(new WaitEventArgs(msLeft, elapsedFraction, false, b.Scene.ID, b.Scene.SceneIndex));
        }

        protected override TriggerEventArgs CreateTriggerArgs(SceneBag<long> bag)
        {
            PlayOnceSceneBag psb = (PlayOnceSceneBag) bag;

            // A GO start fires at offset 0 with ABSOLUTE.
            if (psb.Reason == ETriggerReason.GO)
                // Bei Go immer gleich triggern
                return new TriggerEventArgs(psb.Scene.ID, psb.Scene.SceneIndex, 0, TriggerEventArgs.EOffsetOptions.ABSOLUTE, psb.Reason);

            // The offset is TriggerValue itself converted to ticks, so 3 gives 30000. It is sent
            // with NONE, which EOffsetOptions describes as relative.
            long triggerOffset = psb.TriggerValue * TimeSpan.TicksPerMillisecond; // ms -> 100ns
            TriggerEventArgs.EOffsetOptions options = TriggerEventArgs.EOffsetOptions.NONE;
            return new TriggerEventArgs(psb.Scene.ID, psb.Scene.SceneIndex, triggerOffset, options, psb.Reason);
        }

        /// <summary>
        /// Elapsed time of the scene list in 100 ns ticks; requires Parent to be an
        /// ISceneContainer.
        /// </summary>
        long ActualDelta
        {
            get { return ((ISceneContainer) Parent).SceneListTimestamp.Timestamp100NanosecondsDelta; }
        }
    }
}
