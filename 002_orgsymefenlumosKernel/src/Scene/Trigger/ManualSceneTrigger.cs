using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace org.symefen.lumos.Kernel.Scene.Trigger
{
    /// <summary>
    /// Scene trigger that fires after a set number of manual GO presses instead of an external
    /// clock.
    /// </summary>
    public class ManualSceneTrigger : AbstractSceneTrigger<long>
    {
        private static readonly System.Text.RegularExpressions.Regex hitRegex = new System.Text.RegularExpressions.Regex("^[1-9][0-9]{0,9}$", System.Text.RegularExpressions.RegexOptions.ExplicitCapture);

        /// <summary>
        /// Normal constructor
        /// </summary>
        public ManualSceneTrigger()
        {
            Enabled = true;
        }

        public override ReadOnlyCollection<TriggerObject> SupportedExpressions
        {
            get
            {
                List<TriggerObject> ret = new List<TriggerObject>();
                ret.Add(new TriggerObject(hitRegex, "manual", new string[] { "1", "5", "10" }));
                return ret.AsReadOnly();
            }
        }

        protected override bool createOrUpdateSceneBag(IScene scene, string name, string trigger, SceneBag<long> existing, out SceneBag<long> newOne)
        {
            newOne = null;
            if (!name.Equals("manual")) return false;
            System.Text.RegularExpressions.Match m = hitRegex.Match(trigger);
            if (!m.Success) return false;
            long d = Convert.ToInt64(m.Value);
            if (existing == null) newOne = new ManualSceneBag(scene, name, d);
            else existing.TriggerValue = d;
            return true;
        }

        protected override ETriggerAction performTriggerScene(IScene scene, SceneBag<long> bag, ETriggerReason reason, bool isRunning, long? prevSceneOffset, long? prevSceneDuration)
        {
            ManualSceneBag sb = (ManualSceneBag)bag;
            switch (reason)
            {
                case ETriggerReason.GO:
                    //are we already in go mode?
                    if (isRunning) sb.HitsLeft--; else sb.HitsLeft = sb.TriggerValue - 1;
                    //Trigger this
                    if (sb.HitsLeft <= 0)
                    {
                        // Jumping here shares the single exit that returns TRIGGER_REMOVE_RUNNING.
                        goto case ETriggerReason.SCENELIST_START;
                    }
                    else
                    {
                        informWaitScene(sb, sb.HitsLeft);
                        // The first press must still report RUNNING so the scene is tracked; later
                        // presses change only the count.
                        return isRunning ? ETriggerAction.NONE : ETriggerAction.RUNNING;
                    }
                case ETriggerReason.SCENE_PLAYING:
                    if (!isRunning)
                    {
                        // Here no press has been counted yet, so the full trigger value is shown
                        // as waiting.
                        sb.HitsLeft = sb.TriggerValue;
                        informWaitScene(sb, sb.HitsLeft);
                        return ETriggerAction.RUNNING;
                    }
                    break;
                case ETriggerReason.SCENELIST_START:
                    log.Debug("Triggering: {0}", sb.Scene.Name);
                    return ETriggerAction.TRIGGER_REMOVE_RUNNING;
            }
            return ETriggerAction.NONE;
        }

        /// <summary>
        /// Presses arrive only through performTriggerScene with reason GO, so an external Trigger
        /// call has nothing to do.
        /// </summary>
        public override void Trigger()
        {
            //NOOP
        }

        /// <summary>
        /// informs the GUI about the next trigger action the our scene trigger will do.
        /// </summary>
        /// <param name="b">the scene currently waiting</param>
        /// <param name="hitsLeft">the hits left until the scene trigger will trigger the current scene</param>
        private void informWaitScene(ManualSceneBag b, long hitsLeft)
        {
            OnSceneWaiting(new Fade.WaitEventArgs(hitsLeft.ToString(), b.Scene.ID, b.Scene.SceneIndex));
        }

        /// <summary>
        /// Creates the TriggerArgs for the EventHandler
        /// </summary>
        /// <param name="bag">the Scene which will be triggered</param>
        /// <returns>TriggerEventArgs for the current bag</returns>
        protected override TriggerEventArgs CreateTriggerArgs(SceneBag<long> bag)
        {
            long scenesOffset = 0;
            TriggerEventArgs.EOffsetOptions scenesOffsetOption = TriggerEventArgs.EOffsetOptions.ABSOLUTE;
            return new TriggerEventArgs(bag.Scene.ID, bag.Scene.SceneIndex, scenesOffset, scenesOffsetOption);
        }

        /// <summary>
        /// TriggerBag for our ManualTrigger implementation
        /// </summary>
        private class ManualSceneBag : SceneBag<long>
        {
            private long hitsLeft;

            /// <summary>
            /// Normal constructor which takes all member to initialize this.
            /// </summary>
            public ManualSceneBag(IScene scene, string name, long triggerValue) : base(scene, name, triggerValue) { }

            /// <summary>
            /// we have a GO Style Trigger
            /// </summary>
            public override ETriggerStyle Style
            {
                get { return ETriggerStyle.GO; }
            }

            /// <summary>
            /// the hits left until the scene will be triggered
            /// </summary>
            public long HitsLeft
            {
                get { return hitsLeft; }
                set { hitsLeft = value; }
            }

            public override string ToString()
            {
                return TriggerValue.ToString();
            }
        }
    }


}
