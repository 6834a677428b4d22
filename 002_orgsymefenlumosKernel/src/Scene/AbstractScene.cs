/*
 * Defines the shared base for scenes that live inside a scene container. It holds the scene's
 * GUI-facing settings, derives the remaining delay, fade and duration times from a fade
 * percentage, and relays waiting events from its trigger. It expands preset entries into concrete
 * override entries and turns all entries into output values stamped with per-entry timestamps. It
 * also saves and loads itself in a managed tree, and it copies itself through a subclass factory
 * with an optional programmer filter. Entry changes and the enabled flag are surfaced as
 * SceneChanged, so listeners need to subscribe only to the scene.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using org.symefen.lumos.Kernel.DeviceProperties;
using org.symefen.lumos.Kernel.Devices;
using org.symefen.lumos.Kernel.GUISession;
using org.symefen.lumos.Kernel.HAL;
using org.symefen.lumos.Kernel.Messaging.Message;
using org.symefen.lumos.Kernel.Naming;
using org.symefen.lumos.Kernel.Project;
using org.symefen.lumos.Kernel.Resource;
using org.symefen.lumos.Kernel.Scene.Entry;
using org.symefen.lumos.Kernel.Scene.Fade;
using org.symefen.lumos.Kernel.Scene.Fanning;
using org.symefen.lumos.Kernel.Scene.Preset;
using org.symefen.lumos.Kernel.Scene.Trigger;
using org.symefen.lumos.Kernel.SceneList;
using org.symefen.lumos.Kernel.SceneList.Bypass;
using org.symefen.lumos.Kernel.SceneList.ValuesStack;
using LumosLIB.GUI.Windows.Programmer;
using LumosLIB.Tools;
using org.symefen.lumos.Kernel.Mixer;

namespace org.symefen.lumos.Kernel.Scene
{
    /// <summary>
    /// Subclasses supply the concrete instance for copying through CreateClonedInstance; all timing
    /// and entry storage comes from the AbstractEntryContainer base.
    /// </summary>
    public abstract class AbstractScene : AbstractEntryContainer, IScene
    {        
        public event EventHandler SceneChanged;
        public event EventHandler ScenePlayed;
        public event EventHandler<WaitEventArgs> SceneWaiting;

        public event EventHandler<SceneBypassedEventArgs> SceneBypassed;

        private string _comment;
        private SceneNumber _number = null;
        private bool _sceneEnabled = true;
        private bool _autoprepareEnabled = true;
        private ISceneTrigger _trigger;
        private bool _takeFades = false;

        /// <summary>
        /// Remaining-time counters. The base container's set hooks reset them to the full times,
        /// and the FadePercent setter recomputes them from progress.
        /// </summary>
        private double _fadePercent;
        private long _fadeTimeLeft;
        private long _delayTimeLeft;
        private long _sceneDurationLeft;

        /// <summary>
        /// The trigger reports either a millisecond count or a text; LastWaitField records which of
        /// the two arrived most recently.
        /// </summary>
        private long _msToWait;
        private string _waitText;
        private ESceneWaitField _lastWaitField;

        private ISceneContainer _sceneContainer;
        private int _sceneIndex;

        private long _sceneStartOffset;

        private readonly ESceneType _type;



        protected AbstractScene(string id, ESceneType type)
            : base(id)
        {
            _type = type;
        }


        public sealed override string FQN
        {
            get
            {
                // The path is built from the container's FQN, e.g. container FQN "X" and ID "7"
                // give "X/Scene/7". A scene without a container has no valid path and throws.
                if (this.SceneContainer != null)
                    return this.SceneContainer.FQN + "/Scene/" + this.ID;
                else
                    throw new ArgumentNullException("I don't know how you got this Scene, but it is not located in a ISceneContainer!");
            }
        }

        public HALTimestamp CurrentOutputValueTimestamp { get; set; }


        public TriggerValue GUITriggerValue
        {
            get
            {
                if (SceneContainer != null)
                {
                    // The trigger value is stored by the container, not the scene, so a detached
                    // scene reports TriggerValue.EMPTY and silently ignores writes.
                    TriggerValue tv = SceneContainer.getSceneTrigger(this);
                    return tv;
                }
                else
                    return TriggerValue.EMPTY;
            }
            set
            {
                if (SceneContainer != null)
                {
                    TriggerValue tv = SceneContainer.setSceneTrigger(this, value.Trigger, value.Value);
                    // The container returns EMPTY when it did not accept the trigger, and in that
                    // case no change is announced.
                    if (!tv.Equals(TriggerValue.EMPTY))
                        OnPropertyChanged(new PropertyChangedEventArgs("GUITriggerValue", tv));
                }
            }
        }

        public bool GUISceneEnabled
        {
            get
            {
                return _sceneEnabled;
            }
            set
            {
                // No equality check, so assigning the same value still raises SceneChanged and
                // PropertyChanged.
                _sceneEnabled = value;
                OnSceneChanged();
                OnPropertyChanged(new PropertyChangedEventArgs("GUISceneEnabled", value));
            }
        }

        public bool GUIAutoprepareEnabled
        {
            get
            {
                return _autoprepareEnabled;
            }
            set
            {
                _autoprepareEnabled = value;
                OnPropertyChanged(new PropertyChangedEventArgs("GUIAutoprepareEnabled", value));
            }
        }

        public string GUIComment
        {
            get
            {
                return _comment;
            }
            set
            {
                _comment = value;
                OnPropertyChanged(new PropertyChangedEventArgs("GUIComment", value));
            }
        }

        public SceneNumber GUINumber
        {
            get
            {
                return _number;
            }
            set
            {
                _number = value;
                OnPropertyChanged(new PropertyChangedEventArgs("GUINumber", value));
            }
        }

        public bool TakeFades
        {
            get
            {
                return _takeFades;
            }
            set
            {
                _takeFades = value;
                OnPropertyChanged(new PropertyChangedEventArgs("TakeFades", value));
            }
        }

        public ESceneType Type
        {
            get
            {
                return _type;
            }
        }

        //Public Properties
        public double FadePercent
        {
            get
            {
                return _fadePercent;
            }
            private set
            {
                _fadePercent = value;
                // At 100 percent everything has elapsed, and a zero SceneDuration would divide by
                // zero below. Both cases zero all three counters.
                if (value == 100 || SceneDuration == 0)
                {
                    _delayTimeLeft = 0;
                    _fadeTimeLeft = 0;
                    _sceneDurationLeft = 0;
                }
                else
                {
                    //DelayTimer berechnen
                    double start = (double)SceneDelayTime / (double)SceneDuration * 100;
                    if (value < start)
                    {
                        // The delay counts down linearly over the first `start` percent. At
                        // `value` equal to `start` or above, it falls to zero in the else branch.
                        _delayTimeLeft = (long)Math.Round(SceneDelayTime - ((double)SceneDelayTime * (value / start)), 0);
                    }
                    else
                    {
                        _delayTimeLeft = 0;
                    }

                    //Gesammt laufzeit
                    long rest = (long)Math.Round((double)SceneDuration * (value / (double)100), 0);
                    _sceneDurationLeft = SceneDuration - rest;

                    //FadeTimer berechnen
                    if (rest >= SceneFadeStart)
                    {
                        _fadeTimeLeft = _sceneDurationLeft;
                    }
                    else
                    {
                        _fadeTimeLeft = SceneDuration - SceneFadeStart;
                    }
                }
            }
        }

        public long SceneDelayTimeLeft
        {
            get
            {
                return _delayTimeLeft;
            }
        }

        public long SceneFadeTimeLeft
        {
            get
            {
                return _fadeTimeLeft;
            }
        }

        public long SceneDurationLeft
        {
            get
            {
                return _sceneDurationLeft;
            }
        }

        public long AbsoluteStartTime
        {
            get
            {
                return SceneStartTime;
            }
        }
        public long AbsoluteDelayTime
        {
            get
            {
                return SceneDelayTime;
            }
        }
        // The time that the scene requires for fading
        public long AbsoluteFadeTime
        {
            get
            {
                return SceneFadeTime;
            }
        }


        public long MsToWait
        {
            get
            {
                return _msToWait;
            }

            private set
            {
                _msToWait = value;
                // Recorded on every assignment so consumers know whether MsToWait or WaitText
                // holds the current wait information.
                LastWaitField = ESceneWaitField.MS_TO_WAIT;

            }
        }
        public string WaitText
        {
            get
            {
                return _waitText;
            }

            private set
            {
                _waitText = value;
                LastWaitField = ESceneWaitField.WAIT_TEXT;
            }
        }

        public ESceneWaitField LastWaitField
        {
            get
            {
                return _lastWaitField;
            }

            private set
            {
                _lastWaitField = value;
            }
        }

        public ISceneTrigger Trigger
        {
            get
            {
                return _trigger;
            }
            set
            {
                // The handler is detached from the old trigger before replacing it, so a trigger
                // that is no longer assigned stops feeding this scene. Reassigning the same
                // trigger leaves exactly one subscription.
                if (Trigger != null)
                    Trigger.SceneWaiting -= OnSceneWaiting;

                _trigger = value;

                if (Trigger != null)
                    Trigger.SceneWaiting += OnSceneWaiting;
            }
        }

        public ISceneContainer SceneContainer
        {
            get
            {
                return _sceneContainer;
            }
            set
            {
                _sceneContainer = value;
            }
        }


        public int SceneIndex
        {
            get
            {
                return _sceneIndex;
            }

            set
            {
                // PropertyChanged fires only on an actual change of index.
                if (_sceneIndex != value)
                {
                    _sceneIndex = value;
                    OnPropertyChanged(new PropertyChangedEventArgs("SceneIndex", value));
                }
            }
        }

        /// <summary>
        /// Used as the filter timestamp in GetOutputValues only while the scene has no container;
        /// otherwise the container's SceneListTimestamp is used.
        /// </summary>
        public virtual RealtimeTimestamp FilterTimestamp
        {
            get;
            set;
        }


        public long SceneStartOffset
        {
            get
            {
                return _sceneStartOffset;
            }
            set
            {
                _sceneStartOffset = value;
            }
        }


        //Event-Routines
        private void OnSceneWaiting(object sender, WaitEventArgs args)
        {
            // A trigger may report waits for other scenes, so only events carrying this scene's ID
            // are handled.
            if (Equals(args.SceneID, ID))
            {
                // A non-null millisecond value takes precedence; otherwise the wait is described
                // by text. Either setter also updates LastWaitField.
                if (args.MsToWait != null)
                    MsToWait = (long)args.MsToWait;
                else
                    WaitText = args.WaitText;

                OnSceneWaiting(args);
            }
        }

        protected virtual void OnSceneWaiting(WaitEventArgs args)
        {
            // The handler is copied to a local before the null check, so an unsubscribe between
            // the check and the call cannot cause a null invocation. The same pattern is used in
            // the raisers below.
            EventHandler<WaitEventArgs> sceneWaiting = SceneWaiting;
            if (sceneWaiting != null)
                sceneWaiting(this, args);
        }

        protected virtual void OnSceneBypassed(SceneBypassedEventArgs args)
        {
            EventHandler<SceneBypassedEventArgs> sceneBypassed = SceneBypassed;
            if (sceneBypassed != null)
                sceneBypassed(this, args);
        }

        protected virtual void OnSceneChanged()
        {
            EventHandler sceneChanged = SceneChanged;
            if (sceneChanged != null)
                sceneChanged(this, EventArgs.Empty);
        }


        protected virtual void OnScenePlayed()
        {
            EventHandler scenePlayed = ScenePlayed;
            if (scenePlayed != null)
                scenePlayed(this, EventArgs.Empty);
        }


        protected abstract AbstractScene CreateClonedInstance();


        //Interface-Implementations
        public override void loadFromManagedTree(ManagedTreeItem item, LumosIOContext context)
        {
            base.loadFromManagedTree(item, context);

            // Each key is applied only when present, so a missing key leaves the current value in
            // place. The setters raise their usual change events.
            if (item.hasValue<string>("Comment"))
                GUIComment = item.getValue<string>("Comment");

            if (item.hasValue<bool>("Enabled"))
                GUISceneEnabled = item.getValue<bool>("Enabled");

            if (item.hasValue<bool>("Autoprepare"))
                GUIAutoprepareEnabled = item.getValue<bool>("Autoprepare");

            if (item.hasValue<SceneNumber>("Number"))
                GUINumber = item.getValue<SceneNumber>("Number");

            // The older "ReExecute" key is accepted as well and mapped onto TakeFades. Saving
            // writes only "TakeFades".
            bool takeFades = (item.hasValue<bool>("ReExecute") && item.getValue<bool>("ReExecute")) ||
            (item.getValue<bool>("TakeFades") && item.getValue<bool>("TakeFades"));
            TakeFades = takeFades;

            // Dirty is cleared after all setters above have run, so loading does not leave the
            // scene marked as modified when the context asks for a reset.
            if(context.ResetDirty)
                Dirty = false;

        }

        public override void saveToManagedTree(ManagedTreeItem item, LumosIOContext context)
        {
            base.saveToManagedTree(item, context);

            // A null comment is simply omitted, while the number is written even when null.
            if (GUIComment != null)
                item.setValue<string>("Comment", GUIComment);

            item.setValue<bool>("Enabled", GUISceneEnabled);

            item.setValue<bool>("Autoprepare", GUIAutoprepareEnabled);

            item.setValue<SceneNumber>("Number", GUINumber);

            item.setValue<bool>("TakeFades", TakeFades);

            if (context.ResetDirty)
                Dirty = false;
        }

        //DisposeHook Implementation
        protected override void DisposeHook(bool disposing)
        {
            // Detaching all subscribers before base disposal keeps a disposed scene from raising
            // events or holding listeners.
            SceneChanged = null;
            ScenePlayed = null;
            SceneWaiting = null;
            SceneBypassed = null;

            base.DisposeHook(disposing);
        }

        protected override void OnSceneDurationSet(long duration)
        {
            // These hooks run when the base container sets a time, and they reset the matching
            // remaining-time counter to the full value.
            _sceneDurationLeft = duration;
        }

        protected override void OnSceneFadeTimeSet(long fadeTime)
        {
            _fadeTimeLeft = fadeTime;
        }

        protected override void OnSceneDelayTimeSet(long delayTime)
        {
            _delayTimeLeft = delayTime;
        }

        protected override void OnEntryContainerChanged(IMessage message)
        {
            base.OnEntryContainerChanged(message);
            // Entry-level changes are re-raised as SceneChanged so scene listeners see them.
            OnSceneChanged();
        }

        //Overriden SceneEntrys-Property to extend presets to include all entrys
        public override ReadOnlyCollection<Entry.ISceneEntry> SceneEntrys
        {
            get
            {
                List<ISceneEntry> sceneEntrys = new List<ISceneEntry>();
                List<ISceneEntry> insertList = new List<ISceneEntry>();
                foreach (ISceneEntry entry in base.SceneEntrys)
                {
                    IPresetEntry pe = entry as IPresetEntry;
                    // Only EXCLUSIVE and PRIORITY presets are expanded. Every other entry,
                    // including other preset types, is passed through unchanged.
                    if (pe != null && (pe.PresetType == EPresetType.EXCLUSIVE || pe.PresetType == EPresetType.PRIORITY))
                    {
                        //Require next Preset-Limit
                        insertList.Clear();

                        //Get Entrys of Preset
                        ReadOnlyCollection<ISceneEntry> presetEntrys = pe.Preset.SceneEntrys;
                        // Only preset entries after the one currently referenced are searched, and
                        // the scan runs from the last entry backwards.
                        int lowerBound = presetEntrys.IndexOf((c) => c.ID.Equals(pe.PresetEntryID));
                        List<string> requiredDevicesIDs = pe.TargetDevices.ToList();

                        //Find overridden Preset-Devices
                        for (int i = presetEntrys.Count - 1; i > lowerBound && requiredDevicesIDs.Count > 0; i--)
                        {
                            ISceneEntry presetEntry = presetEntrys[i];

                            //Skip others with different property
                            if (!presetEntry.DeviceProperty.Equals(pe.DeviceProperty))
                                continue;

                            //Determine which others has the same devices and are used
                            HashSet<string> contained = requiredDevicesIDs.Intersect(presetEntry.DeviceGroup.Devices.Select(c => c.ID)).ToHashSet();
                            // Coverage is measured against the devices still uncovered, not the
                            // original target list. EXCLUSIVE takes the first later entry with the
                            // same property, even one with no overlapping devices.
                            if (contained.Count == requiredDevicesIDs.Count || pe.PresetType == EPresetType.EXCLUSIVE)
                            {
                                //Use entry directly when the entry overwrites all wished devices or the type is EXCLUSIVE
                                pe.PresetEntryID = presetEntry.ID;
                                break;
                            }
                            else if (contained.Count > 0)
                            {
                                //Generate Entry from overrides
                                IPresetEntry copy = SceneEntryTools.CreateFromSceneEntry(presetEntry);
                                // A new device group restricted to the overlapping devices is
                                // created on each read, and the copy is owned by this scene.
                                IDeviceGroup generatedGroup = DeviceManager.getInstance().createSelectedDeviceGroup(contained.ToArray(), Session.KERNEL_SESSION_NAME, false);
                                copy.PresetType = pe.PresetType;
                                copy.DeviceGroup = generatedGroup;
                                copy.EntryContainer = this;
                                insertList.Add(copy);

                                //Remove overridden from list
                                requiredDevicesIDs.RemoveAll((c) => contained.Contains(c));
                            }
                        }

                        //Add Result
                        sceneEntrys.Add(pe);
                        // Generated overrides follow their preset entry directly, keeping the
                        // overall entry order intact.
                        sceneEntrys.AddRange(insertList);
                    }
                    else
                        sceneEntrys.Add(entry);
                }

                ReadOnlyCollection<Entry.ISceneEntry> result = sceneEntrys.AsReadOnly();
                return result;
            }
        }

        public virtual Dictionary<DevicePropertyID, IOutputValue> GetOutputValues(ref HALTimestamp listTimestamp)
        {
            Dictionary<DevicePropertyID, IOutputValue> output = new Dictionary<DevicePropertyID, IOutputValue>();
            // A disabled scene returns an empty map without advancing the timestamp or preparing
            // its trigger.
            if (!GUISceneEnabled)
                return output;

            IRealtimeTimestamp filterTimestamp;
            if (SceneContainer == null)
            {
                filterTimestamp = FilterTimestamp;
            }
            else
            {
                filterTimestamp = SceneContainer.SceneListTimestamp;
            }

            OutputValuesContext context = new OutputValuesContext(Fade, FadeDown, Delay, DelayDown, filterTimestamp);

            // The timestamp from before this call's increments is recorded, not the advanced one.
            CurrentOutputValueTimestamp = listTimestamp;

            //Get OutputValues
            ReadOnlyCollection<ISceneEntry> entrys = SceneEntrys;
            if (entrys.Count > 0)
            {
                int size = entrys.Count - 1;
                // Entries are written into the shared map from last to first, and entry i is
                // stamped listTimestamp + i, so earlier entries carry smaller offsets.
                for (int i = size; i >= 0; i--)
                {
                    ISceneEntry entry = entrys[i];
                    HALTimestamp halTimestamp = listTimestamp.add(i);

                    entry.insertOutputValues(output, halTimestamp, context);
                }

                // The list timestamp advances by three per entry, e.g. 4 entries use offsets 0 to
                // 3 and advance it by 12. A caller continuing from the returned value therefore
                // starts past every stamp used here.
                listTimestamp = listTimestamp.add(3 * (size + 1));
            }
            else
            {
                // With no entries, the scene still emits one EMPTY placeholder so its fade and
                // delay take effect. Each uses the largest fanned value, or 0 when unset.
                long fadeTime = Fade != null ? Fade.getFannedValues(2).Max((c) => Convert.ToInt64(c)) : 0;
                long delayTime = Delay != null ? Delay.getFannedValues(2).Max((c) => Convert.ToInt64(c)) : 0;

                EmptyOutputValue eov = new EmptyOutputValue()
                {
                    Timestamp = listTimestamp.add(1),
                    FadeTime = fadeTime,
                    DelayTime = delayTime
                };
                output.Add(DevicePropertyID.EMPTY, eov);

                listTimestamp = listTimestamp.add(3);
            }

            //Prepare Trigger
            if (Trigger != null)
                Trigger.preparePlay(this);


            return output;
        }

        public virtual void GetTimes(Dictionary<DevicePropertyID, EntryFadeDelayTimings> timings, OutputValuesContext context)
        {
            //Get Delay-Timing
            var entrys = SceneEntrys;
            int size = entrys.Count - 1;
            // The expanded entry list is used, so generated preset overrides also contribute
            // timings. They are resolved from last to first, as in GetOutputValues.
            for (int i = size; i >= 0; i--)
                entrys[i].ResolveFannedTimings(timings, context, false);
        }

        //Virtual Methods
        public virtual void bypass(ESceneBypassedType bypassedType)
        {
            // Bypassing only raises SceneBypassed with this scene's ID and index; any reaction
            // belongs to subscribers.
            OnSceneBypassed(new SceneBypassedEventArgs(ID, SceneIndex, bypassedType));
        }
        public virtual void play()
        {

        }

        public virtual object lookupScene(string[] parts, int pointer)
        {
            // Path resolution is delegated entirely to the entry-container lookup.
            var obj = lookupEntryContainer(parts, pointer);
            return (obj == this) ? this : obj;
        }

        public IScene copy()
        {
            return copy(null);
        }

        public IScene copy(ProgrammerFilterPredicate predicate)
        {
            AbstractScene result = CreateClonedInstance();
            // Entry-changed events are suspended while the clone is filled, so listeners are not
            // notified for each partial step.
            result.SuspendEntryChangedEvent();

            SceneTools.CopyPropertiesTo(this, result);

            // The expanded list is copied, so generated preset overrides become ordinary entries
            // in the clone.
            var ownEntrys = SceneEntrys;
            List<ISceneEntry> copiedEntrys = new List<ISceneEntry>();
            foreach (ISceneEntry entry in ownEntrys)
            {
                ISceneEntry copy = null;
                if (predicate == null)
                {
                    copy = entry.copy();
                }
                else if (entry.DeviceGroup.Temporary)
                {
                    //Filter temporary DeviceGroup-Devices
                    IDeviceGroup generateDeviceGroup = SceneEntryTools.CreateMatchingDeviceGroup(predicate, entry.DeviceGroup, entry.DeviceProperty.ID);
                    if (generateDeviceGroup != null)
                    {
                        copy = entry.copy();
                        if (!generateDeviceGroup.ID.Equals(entry.DeviceGroup.ID))
                            SceneEntryTools.MapSceneEntry(copy, generateDeviceGroup);
                    }
                }
                else if (predicate.IsPropertyIncluded(entry.DeviceProperty.ID) && predicate.IsGroupIncluded(entry.DeviceGroup.ID))
                {
                    copy = entry.copy();
                }

                if (copy != null)
                    copiedEntrys.Add(copy);
            }
            // All kept copies are added in one call before events are resumed.
            result.addSceneEntrys(copiedEntrys);

            result.ResumeEntryChangedEvent();
            return result;
        }
    }
}
