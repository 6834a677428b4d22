using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;

namespace org.symefen.lumos.Kernel.Scene.Trigger
{
    /// <summary>
    /// This trigger will be triggered on the expression: beats/beat X
    /// </summary>
    public class BeatSceneTrigger : AbstractSceneTrigger<long>
    {

        /// <summary>
        /// Our Pattern for the beat trigger expression
        /// </summary>
        private static readonly System.Text.RegularExpressions.Regex beatRegex = new System.Text.RegularExpressions.Regex("^[1-9][0-9]{0,9}$", System.Text.RegularExpressions.RegexOptions.ExplicitCapture);

        /// <summary>
        /// the current Beat source
        /// </summary>
        private Master.IBeatProvider BeatProvider = null;

        /// <summary>
        /// Normal parameterless constructor
        /// </summary>
        public BeatSceneTrigger()
        {
            // Every new instance starts enabled; the registry builds instances through this
            // parameterless constructor, so it must stay public and empty.
            Enabled = true;
        }

        /// <summary>
        /// During setup we connect our Parent with the BeatProvider
        /// </summary>
        public override SceneList.ISceneList Parent
        {
            get { return base.Parent; }
            set
            {
                // The base Parent is set before the listener is wired, because setupBeatListener
                // reads Parent to find the beat source.
                if (base.Parent != null) base.Parent.PropertyChanged -= Parent_PropertyChanged;
                base.Parent = value;
                setupBeatListener();
            }
        }

        /// <summary>
        /// Adds a listener to the SceneList property change, to update our beat listener if needed.
        /// Sets the current Beat listener.
        /// </summary>
        private void setupBeatListener()
        {
            if (Parent == null) return;
            // Removing the handler before adding it keeps one subscription per parent when Parent
            // is set more than once.
            Parent.PropertyChanged -= Parent_PropertyChanged;
            Parent.PropertyChanged += Parent_PropertyChanged;
            setBeatListener();
        }

        private void Parent_PropertyChanged(object sender, Naming.PropertyChangedEventArgs args)
        {
            if (args.PropertyName.Equals("GUIBeatSource"))
            {
                setBeatListener();
            }
        }

        private void setBeatListener()
        {
            // A named speed master always wins; the manual beat provider is used only when no
            // master has the name "ManuelBeat".
            Master.IBeatProvider bp = Master.MasterManager.getInstance().SpeedMaster.FirstOrDefault(sm => sm.Name.Equals(Parent.BeatSource));
            if (bp == null && "ManuelBeat".Equals(Parent.BeatSource)) bp = Kernel.Beat.ManualBeatProvider.getInstance();
            // The old provider is unhooked before the lookup result is checked, so a source that
            // no longer resolves leaves the trigger deaf while BeatProvider keeps its stale
            // reference.
            if (BeatProvider != null) BeatProvider.Beat -= Beat;
            if (bp != null)
            {
                BeatProvider = bp;
                // Remove-then-add guards against a double subscription when the same provider is
                // chosen again.
                BeatProvider.Beat -= Beat;
                BeatProvider.Beat += Beat;
            }
        }

        /// <summary>
        /// Fires when a beat arived
        /// </summary>
        /// <param name="sender">the beat source</param>
        /// <param name="e">Event args (not used)</param>
        private void Beat(object sender, EventArgs e)
        {
            triggerScenesByBeat();
        }

        /// <summary>
        /// the Manuell triggerImpuls
        /// </summary>
        public void TriggerBeat()
        {
            triggerScenesByBeat();
        }

        public override ReadOnlyCollection<TriggerObject> SupportedExpressions
        {
            get
            {
                List<TriggerObject> ret = new List<TriggerObject>();
                // The regex admits 1 to 9999999999 with no leading zero, so a parsed count is
                // never zero and always fits in a long.
                ret.Add(new TriggerObject(beatRegex, "beat", new string[] { "1", "5", "10", "100" }));
                return ret.AsReadOnly();
            }
        }

        protected override bool createOrUpdateSceneBag(IScene scene, string name, string trigger, SceneBag<long> existing, out SceneBag<long> newOne)
        {
            newOne = null;
            if (!name.Equals("beat")) return false;
            System.Text.RegularExpressions.Match m = beatRegex.Match(trigger);
            if (!m.Success) return false;
            // The regex has already checked the digits, so this conversion only sees 1 to 10
            // digits and cannot overflow.
            long d = Convert.ToInt64(m.Value);
            if (existing == null) newOne = new BeatSceneBag(scene, name, d);
            else existing.TriggerValue = d;
            return true;
        }

        protected override ETriggerAction performTriggerScene(IScene scene, SceneBag<long> bag, ETriggerReason reason, bool isRunning, long? prevSceneOffset, long? prevSceneDuration)
        {
            BeatSceneBag sb = (BeatSceneBag)bag;
            switch (reason)
            {
                case ETriggerReason.GO:
                    //okay if we are running we have to stop before start again..
                    if (isRunning) return ETriggerAction.TRIGGER_REMOVE_RUNNING;
                    goto case ETriggerReason.SCENE_PLAYING;
                case ETriggerReason.SCENELIST_START:
                case ETriggerReason.SCENE_FADING:
                case ETriggerReason.SCENE_PLAYING:
                    // SCENELIST_START re-arms even a running scene, so a restarted list always
                    // counts the full beat number again.
                    if ((!isRunning) || reason == ETriggerReason.SCENELIST_START)
                    {
                        sb.BeatsLeft = sb.TriggerValue;
                        return ETriggerAction.RUNNING;
                    }
                    break;
            }
            return ETriggerAction.NONE;
        }

        public override void Trigger()
        {
            triggerScenesByBeat();
        }

        /// <summary>
        /// Counts down one beat for the running scene and triggers it
        /// when no beats are left.
        /// </summary>
        private void triggerScenesByBeat()
        {
            if (RunningScene != null)
            {
                BeatSceneBag bsb = (BeatSceneBag)RunningScene;
                // The check uses the value before the decrement. With a trigger value of 4, beats
                // 1 to 3 report 3, 2 and 1 left, and beat 4 sees 1 and fires.
                if (bsb.BeatsLeft-- <= 1) triggerScene(bsb, true); else informWaitScene(bsb, bsb.BeatsLeft);
            }
        }

        /// <summary>
        /// informs the GUI about the next trigger action the our scene trigger will do.
        /// </summary>
        /// <param name="b">the scene currently waiting</param>
        /// <param name="beatsLeft">the beats left until the scene trigger will trigger the current scene</param>
        private void informWaitScene(BeatSceneBag b, long beatsLeft)
        {
            OnSceneWaiting(new Fade.WaitEventArgs(beatsLeft.ToString(), b.Scene.ID, b.Scene.SceneIndex));
        }

        /// <summary>
        /// Creates the TriggerArgs for the EventHandler
        /// </summary>
        /// <param name="bag">the Scene which will be triggered</param>
        /// <returns>TriggerEventArgs for the current bag</returns>
        protected override TriggerEventArgs CreateTriggerArgs(SceneBag<long> bag)
        {
            // A beat trigger starts the scene at offset zero.
            long scenesOffset = 0;
            TriggerEventArgs.EOffsetOptions scenesOffsetOption = TriggerEventArgs.EOffsetOptions.ABSOLUTE;
            return new TriggerEventArgs(bag.Scene.ID, bag.Scene.SceneIndex, scenesOffset, scenesOffsetOption);
        }

        /// <summary>
        /// TriggerBag for our Beat implementation
        /// </summary>
        private class BeatSceneBag : SceneBag<long>
        {
            private long beatsLeft;

            /// <summary>
            /// Normal constructor which takes all member to initialize this.
            /// </summary>
            public BeatSceneBag(IScene scene, string name, long triggerValue) : base(scene, name, triggerValue) { }

            /// <summary>
            /// we have a SceneStyle Trigger
            /// </summary>
            public override ETriggerStyle Style
            {
                get { return ETriggerStyle.SCENE; }
            }

            /// <summary>
            /// the beats left until the scene will be triggered
            /// </summary>
            public long BeatsLeft
            {
                get { return beatsLeft; }
                set { beatsLeft = value; }
            }

            public override string ToString()
            {
                return TriggerValue.ToString();
            }
        }
    }
}
