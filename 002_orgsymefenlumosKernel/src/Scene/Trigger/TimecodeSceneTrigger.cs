/*
 * Fires the running scene when an external timecode passes the scene's target time. New timecodes
 * arrive through the Timecode setter, which stores the value and pulses a monitor. A background
 * action started in the constructor waits on that monitor, marks the new value as processed and
 * calls triggerScenesByTimecode with the old and new values. Only forward movement counts: the
 * scene fires once the new timecode reaches its target, and otherwise a waiting event reports the
 * milliseconds left. Targets are milliseconds parsed from HH:MM:SS, with optional frames at 25 per
 * second.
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
using System.Text.RegularExpressions;
using System.Threading;

namespace org.symefen.lumos.Kernel.Scene.Trigger
{
    public class TimecodeSceneTrigger : AbstractSceneTrigger<long>
    {
        readonly ILumosRunable timecodeThread;

        /// <summary>
        /// Hours take any two digits, minutes and seconds run from 00 to 59, and the optional frame
        /// part runs from 00 to 24.
        /// </summary>
        private static readonly Regex timecodeRegex = new Regex(@"^[0-9]{2}:[0-5][0-9]:[0-5][0-9](\.(([0-1][0-9])|20|21|22|23|24))?$", RegexOptions.ExplicitCapture);

        /// <summary>
        /// Holds the target timecode in milliseconds as TriggerValue; bags are ordered by that
        /// value.
        /// </summary>
        class TimecodeSceneBag : SceneBag<long>, IComparable<TimecodeSceneBag>
        {
            public TimecodeSceneBag(IScene scene, string name, long triggerValue) : base(scene, name, triggerValue)
            {
            }



            public override ETriggerStyle Style
            {
                get { return ETriggerStyle.SCENE; }
            }

            int IComparable<TimecodeSceneBag>.CompareTo(TimecodeSceneBag other)
            {
                return TriggerValue.CompareTo(other.TriggerValue);
            }

            public override String ToString()
            {
                // Reverses parseString. For example, 50600 splits into 600 ms, which is frame 15,
                // then 50 s, 0 min and 0 h, printed as 00:00:50.15. Milliseconds not divisible by
                // 40 round down to the frame.
                long timecode = TriggerValue;

                long msec = timecode % 1000;
                timecode -= msec;
                timecode /= 1000;
                msec /= 40;

                long sec = timecode % 60;
                timecode -= sec;
                timecode /= 60;

                long min = timecode % 60;
                timecode -= min;
                timecode /= 60;

                long hour = timecode;

                string str = string.Format("{0:00}:{1:00}:{2:00}.{3:00}", hour, min, sec, msec);

                return str;
            }
        }

        public TimecodeSceneTrigger()
        {
            Enabled = true;

            // The registered action calls timecodeThreadRun, which blocks until a new timecode
            // arrives.
            timecodeThread = ThreadManager.getInstance().ProcessAction(timecodeThreadRun, EActionType.TRIGGER, -1);
            timecodeThread.Name = "TimecodeSceneTrigger";
            timecodeThread.Start();
        }

        /// <summary>
        /// _actualTimecode is the last processed value and _newTimecode the last value set; the
        /// worker proceeds only while the two differ.
        /// </summary>
        private long _actualTimecode;
        private long _newTimecode;
        private readonly object newTimecodeLocker = new object();
        public long Timecode
        {
            // Returns the processed value, which can lag behind the value just set until the
            // worker has picked it up.
            get { return _actualTimecode; }
            set
            {
                _newTimecode = value;


                lock (newTimecodeLocker)
                {
                    // Wakes the worker waiting in timecodeThreadRun so it can see the new value.
                    Monitor.Pulse(newTimecodeLocker);
                }
            }
        }

        public override ReadOnlyCollection<TriggerObject> SupportedExpressions
        {
            get
            {
                return new List<TriggerObject>
                {
                    new TriggerObject(timecodeRegex, "timecode", "00:01:00", "00:00:50.15", "01:00:15.03")
                }.AsReadOnly();
            }
        }

        /// <summary>
        /// Accepts only the "timecode" name with text matching timecodeRegex; an existing bag gets
        /// the new target in place.
        /// </summary>
        protected override bool createOrUpdateSceneBag(IScene scene, string name, string trigger, SceneBag<long> existing,
            out SceneBag<long> newOne)
        {
            newOne = null;
            if (!name.Equals("timecode"))
                return false;

            Match match = timecodeRegex.Match(trigger);
            if (!match.Success)
                return false;

            long timecode = parseString(match.Value);

            if (existing == null)
                newOne = new TimecodeSceneBag(scene, name, timecode);
            else
                existing.TriggerValue = timecode;

            return true;
        }

        protected override ETriggerAction performTriggerScene(IScene scene, SceneBag<long> bag, 
            ETriggerReason reason, bool isRunning, long? prevSceneOffset, long? prevSceneDuration)
        {

            TimecodeSceneBag sbag = (TimecodeSceneBag)bag;

            // Any start reason arms a non-running bag; no start point is stored, because the
            // target is an absolute timecode.
            switch(reason)
            {
                case ETriggerReason.SCENELIST_START:
                case ETriggerReason.SCENE_FADING:
                case ETriggerReason.SCENE_PLAYING:
                    if(!isRunning)
                        return ETriggerAction.RUNNING;
                    break;

                // GO on a running bag removes it; otherwise GO arms the bag like the other
                // reasons.
                case ETriggerReason.GO:
                    if (isRunning)
                        return ETriggerAction.TRIGGER_REMOVE_RUNNING;

                    goto case ETriggerReason.SCENELIST_START;
            }
            return ETriggerAction.NONE;
        }

        private bool timecodeThreadRun(RunContext ctx)
        {
            // Checked only before waiting, not while blocked on the monitor.
            if (!TriggerThreadRunPredicate)
                return false;

            long actual, newone;
            lock (newTimecodeLocker)
            {
                // The loop blocks while nothing has changed, so setting the same timecode again
                // wakes nothing.
                while ((_newTimecode == _actualTimecode))
                    Monitor.Wait(newTimecodeLocker);

                actual = _actualTimecode;
                newone = _newTimecode;
                // Marks the value as processed under the lock; the scene check then runs outside
                // the lock, so the setter is not held up by it.
                _actualTimecode = _newTimecode;
            }

            triggerScenesByTimecode(actual, newone);

            return true;
        }

        public override void Trigger()
        {
            // Uses the current fields directly and does not advance _actualTimecode.
            triggerScenesByTimecode(_actualTimecode, _newTimecode);
        }

        private void triggerScenesByTimecode(long actualTC, long newTC)
        {
            // A timecode that stands still or goes back neither fires nor reports.
            if (newTC <= actualTC)
                return;

            if (RunningScene == null)
                return;

            TimecodeSceneBag bag = (TimecodeSceneBag)RunningScene;
            // Fires as soon as the new timecode reaches or passes the target, including when a
            // jump skips over it.
            if (bag.TriggerValue <= newTC)
            {
                triggerScene(bag, true);
                return;
            }

            long msLeft = bag.TriggerValue - newTC;
            // For example, newTC 30000 and target 60000 give 0.5.
            double elapsedFraction = (double)newTC / bag.TriggerValue;
            // Every forward step reports, with no check for an unchanged remaining time.
            informWaitScene(bag, msLeft, elapsedFraction);
        }

        private void informWaitScene(TimecodeSceneBag b, long msLeft, double elapsedFraction)
        {
            OnSceneWaiting(new WaitEventArgs(msLeft, elapsedFraction, true, b.Scene.ID, b.Scene.SceneIndex));
        }

        protected override TriggerEventArgs CreateTriggerArgs(SceneBag<long> bag)
        {
            // Converts the target from ms to 100 ns ticks, so 50600 becomes 506000000, sent as
            // ABSOLUTE with reason UNKNOWN from the shorter constructor.
            long triggerOffset = bag.TriggerValue * TimeSpan.TicksPerMillisecond; // ms -> 100ns
            TriggerEventArgs.EOffsetOptions options = TriggerEventArgs.EOffsetOptions.ABSOLUTE;
            return new TriggerEventArgs(bag.Scene.ID, bag.Scene.SceneIndex, triggerOffset, options);
        }

        private long parseString(string input)
        {
            // Adds up the split parts. For example, "01:00:15.03" gives 3·40 + 15·1000 + 0·60000 +
            // 1·3600000 = 3615120 ms.
            long timecode = 0;

            // 01:00:50.15
            String[] parts = input.Split(new[] { ':', '.' });
            // The cascading gotos let each longer form add its own part and then fall through to
            // the shorter ones.
            switch (parts.Length)
            {
                case 4:
                    if (!string.IsNullOrEmpty(parts[3]))
                        timecode += (Convert.ToInt32(parts[3]))*40; // SMPTE - 25 frames/s => 40ms/frame
                    goto case 3;

                case 3:
                    if (!string.IsNullOrEmpty(parts[2]))
                        timecode += (Convert.ToInt32(parts[2]))*1000;
                    goto case 2;

                case 2:
                    if (!string.IsNullOrEmpty(parts[1]))
                        timecode += (Convert.ToInt32(parts[1]))*60*1000;
                    goto case 1;

                case 1:
                    if (!string.IsNullOrEmpty(parts[0]))
                        timecode += (Convert.ToInt32(parts[0]))*60*60*1000;
                    break;
            }

            return timecode;
        }

    }
}
