/*
 * Keeps an ordered list of scenes and plays them through a values stack that a mixer register
 * processes, tracking a current Index and a NextIndex chosen by the play mode. Transport calls
 * such as play, go, goBack, goTo, load and stop take the instance monitor without blocking and
 * fire a scene trigger. That trigger's SceneTriggered event leads to playScene, which bypasses or
 * plays scenes and moves the stack. Stack and scene events then arm the next scene's trigger or,
 * at the list end, release or cycle. Settings and new-scene defaults come from a configuration
 * object, and the list persists to a managed tree.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using org.symefen.lumos.Kernel.Mixer;
using org.symefen.lumos.Kernel.Mixer.Register;
using log4net;
using org.symefen.lumos.Kernel.Scene;
using org.symefen.lumos.Kernel.Naming;
using org.symefen.lumos.Kernel.Exceptions;
using org.symefen.lumos.Kernel.Resource;
using org.symefen.lumos.Kernel.Messaging;
using org.symefen.lumos.Kernel.Messaging.Producer;
using org.symefen.lumos.Kernel.Messaging.Message;
using org.symefen.lumos.Kernel.Scene.Fade;
using org.symefen.lumos.Kernel.Scene.Entry;
using org.symefen.lumos.Kernel.SceneList.ValuesStack;
using LumosLIB.Kernel.Log;
using LumosLIB.Tools;
using LumosLIB.Tools.Collections;
using org.symefen.lumos.Kernel.Scene.Fanning;
using org.symefen.lumos.Kernel.Scene.Trigger;
using org.symefen.lumos.Kernel.DeviceProperties;
using org.symefen.lumos.Kernel.HAL;
using LumosLIB.Tools.I18n;
using org.symefen.lumos.Kernel.Project;
using org.symefen.lumos.Kernel.Run;
using LumosLIB.Kernel.Scene.Fanning;
using org.symefen.lumos.Kernel.Settings;
using LumosLIB.Kernel;
using System.Collections.ObjectModel;

namespace org.symefen.lumos.Kernel.SceneList
{
    /// <summary>
    /// Each scene's SceneIndex must equal its position in the scenes list; the int indexer repairs
    /// this when it finds a mismatch. Transport methods use Monitor.TryEnter on the instance, so a
    /// call made while another thread holds it logs a warning and returns false instead of waiting,
    /// while nested calls from the same thread succeed because the monitor is reentrant.
    /// </summary>
    public class SceneList : AbstractSceneContainer, ISceneList, IGUISceneList, ILookupable, IGUISceneListDefaultableParameter, IParameterable<SceneListParameter>, ISceneContainer, IDisposable, IMessageProducer, ILumosSaveable, IProjectItem, ISceneListDefaultableParameter, IMixerUser, IValueSource
    {
        private static readonly ILumosLog log = LumosLogger.getInstance(typeof(SceneList));

        private string _name;
        /// <summary>
        /// Numpad number; zero is never accepted and a number taken by another scene list makes the
        /// setter throw, both through testParameter.
        /// </summary>
        private uint _number;

        /// <summary>
        /// Scenes in play order. Code that reads or changes positions locks this list; changes are
        /// keyed by scene ID and reported through Scenes_Changed as property changes of the list.
        /// </summary>
        private readonly ChangeEventList<IScene> scenes;

        /// <summary>
        /// Release fade pushed into the register by playReleaseScene; non-null only while a release
        /// fades out or, after goBack, fades back in. While set, go and load do nothing, goTo and
        /// goNext return without acting, play refuses unless paused, and stop or goBack steer the
        /// fade. Guarded by releaseLock.
        /// </summary>
        private MixerFadeDecorator releaseFadeable;
        /// <summary>
        /// Last trigger event that arrived while the list was paused; play replays it on resume and
        /// then clears it, so only the most recent one survives.
        /// </summary>
        private TriggerEventArgs cachedArgs;
        /// <summary>
        /// Holds play mode, release mode, options, times and default-source settings; most
        /// configuration properties below read and write it directly.
        /// </summary>
        private readonly SceneListConfiguration _config;
        /// <summary>
        /// Seeded from the tick count XOR the ID hash, so two lists created in the same tick get
        /// different sequences unless their IDs hash alike; GetRandomNumber draws from it for
        /// BYRANDOM.
        /// </summary>
        private readonly Random _rng;
        /// <summary>
        /// Output values per scene index; the register processes it after createNewRegister pushes
        /// it, and its fade events drive the trigger chain.
        /// </summary>
        private readonly IOutputValuesStack _stack;

        /// <summary>
        /// Last values the user entered on any scene, recorded by Scene_PropertyChanged and saved
        /// with the list. setSceneDefaultValues uses them for a new scene when the matching default
        /// source is not CONFIG; null means nothing was recorded, so the configured default
        /// applies.
        /// </summary>
        private TriggerValue? _lastTrigger;
        private string _lastName;
        private IFannedValue _lastFadeTime;
        private IFannedValue _lastFadeDownTime;
        private IFannedValue _lastDelayTime;
        private IFannedValue _lastDelayDownTime;
        private bool? _lastActive;
        private bool? _lastAutoprepare;
        private bool? _lastTakeFades;
        private string _lastComment;

        #region Ctor

        /// <summary>
        /// Initializes a new instance of the <see cref="SceneList"/> class.
        /// </summary>
        /// <param name="id">The id.</param>
        internal SceneList(string id)
            : this(id, null, null)
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="SceneList"/> class.
        /// </summary>
        /// <param name="id">The id.</param>
        /// <param name="config">Override configuration for this SceneList</param>
        public SceneList(string id, SceneListConfiguration config)
            : this(id, null, config)
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="SceneList"/> class.
        /// </summary>
        /// <param name="id">The id.</param>
        /// <param name="valuesStack">The OutputValueStack.</param>
        protected SceneList(string id, IOutputValuesStack valuesStack)
            : this(id, valuesStack, null)
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="SceneList"/> class.
        /// </summary>
        /// <param name="id">The id.</param>
        /// <param name="valuesStack">The OutputValueStack.</param>
        /// <param name="config">Override configuration for this SceneList</param>
        protected SceneList(string id, IOutputValuesStack valuesStack, SceneListConfiguration config)
            : base(id)
        {

            //Event Handling for Entrys
            scenes = new ChangeEventList<IScene>(
                    "Scenes",
                    Scenes_Changed,
                    c => c.Item.ID
                );

            // Without an explicit configuration, the project parameterable stored under "Cuelist"
            // is fetched from the settings manager and used as this list's configuration.
            _config = config ?? SettingsManager.getInstance().GetClonedProjectParameterable("Cuelist") as SceneListConfiguration;
            // Configuration changes are re-raised as this list's property changes, which the
            // OnPropertyChanged override turns into stack and register updates.
            _config.PropertyChanged += _config_PropertyChanged;

            //initialize _stack
            _stack = valuesStack ?? new OutputValuesStack();
            // ProcessStart and FadeStarted arm the next scene's trigger, FadeFinished runs the
            // end-of-scene actions, and the remaining handlers relay progress messages;
            // DisposeHook removes each of these six subscriptions.
            _stack.ProcessStart += Stack_ProcessStart;
            _stack.ProcessStop += Stack_ProcessStop;
            _stack.FadeStarted += Stack_FadeStarted;
            _stack.FadeChanged += Stack_FadeChanged;
            _stack.FadeAborted += Stack_FadeAborted;
            _stack.FadeFinished += Stack_FadeFinished;

            _rng = new Random(Environment.TickCount ^ id.GetHashCode());
        }

        ~SceneList()
        {
            base.Dispose();
        }
        #endregion

        
        #region Configuration Change
        
        /// <summary>
        /// Relays each collection change of the scenes list as a property change of the list
        /// itself.
        /// </summary>
        private void Scenes_Changed(ChangeEventList<IScene> source, CollectionPropertyChangedEventArgs args)
        {
            this.OnPropertyChanged(args);
        }

        #endregion

        #region Properties
        
        /// <summary>
        /// String to display
        /// </summary>
        public string Name
        {
            get
            {
                return _name;
            }

            set
            {
                // Only a real change raises the scene-list-changed message and the property
                // change; assigning the same name is silent.
                if (_name != value)
                {
                    _name = value;
                    this.OnScenelistChanged(new ScenelistChangedMessage(this.ID));
                    OnPropertyChanged(new PropertyChangedEventArgs("Name", value));
                }
            }
        }

        /// <summary>
        /// UID used in Numpad
        /// </summary>
        public uint Number
        {
            get
            {
                return _number;
            }

            set
            {
                // The number is validated by testParameter before anything changes: zero returns
                // false, so the old number stays, and a number used by another scene list throws
                // ArgumentException out of this setter. Assigning the current number skips the
                // test.
                SceneListParameter para = this.WithName(SceneListParameter.PARA_SCENELIST_NUMBER);
                if (_number != value && testParameter(para, value))
                {
                    _number = value;
                    this.OnScenelistChanged(new ScenelistChangedMessage(this.ID));
                    OnPropertyChanged(new PropertyChangedEventArgs("Number", value));
                }
            }
        }

        private double intensity = 1;
        public double Intensity
        {
            get { return intensity; }
            set
            {
                // Changes of 0.001 or less are ignored, so setting 0.5005 when the intensity is
                // 0.5 raises no event. The register reads this property through the callback added
                // in createNewRegister, so a new value takes effect without pushing anything.
                if (Math.Abs(value - intensity) > 0.001)
                {
                    this.intensity = value;
                    OnPropertyChanged(new PropertyChangedEventArgs("Intensity", value));
                }
            }
        }

        /// <summary>
        /// Stored in the list's timestamp as TimestampFactor. Remaining times in fade, wait and
        /// release messages are divided by it, so at a factor of 2 a remaining 3000 is reported as
        /// 1500. Differences of 0.001 or less are ignored.
        /// </summary>
        public double FadeFactor
        {
            get
            {
                return SceneListTimestamp.TimestampFactor;
            }
            set
            {
                if (Math.Abs(SceneListTimestamp.TimestampFactor - value) > 0.001)
                {
                    SceneListTimestamp.TimestampFactor = value;
                    OnPropertyChanged(new PropertyChangedEventArgs("FadeFactor", value));
                }
            }
        }

        /// <summary>
        /// Stored in the timestamp as RealTimestampFactor, with the same 0.001 change threshold as
        /// FadeFactor.
        /// </summary>
        public double SpeedFactor
        {
            get
            {
                return SceneListTimestamp.RealTimestampFactor;
            }
            set
            {
                if (Math.Abs(SceneListTimestamp.RealTimestampFactor - value) > 0.001)
                {
                    SceneListTimestamp.RealTimestampFactor = value;
                    OnPropertyChanged(new PropertyChangedEventArgs("SpeedFactor", value));
                }
            }
        }

        string IMessageProducer.ProducerID
        {
            // Producer ID under which registerList announces this list to the message manager.
            get { return "SceneList/" + this.ID; }
        }

        /// <summary>
        /// Returns the FullyQualifiedName of the SceneList
        /// </summary>
        public override string FQN
        {
            get
            {
                // Path that addresses this list; lookupSceneList resolves the parts that follow
                // it.
                return "/SceneList/" + this.ID;
            }
        }

        private ESceneListState _state = ESceneListState.STOPPED;
        /// <summary>
        /// Returns the current State of the SceneList
        /// </summary>
        public ESceneListState State
        {
            get
            {
                return _state;
            }

            private set
            {
                // State changes only through this private setter, and the event fires only when
                // the value really changes.
                if (value != _state)
                {
                    _state = value;
                    OnPropertyChanged(new PropertyChangedEventArgs("State", value));
                }
            }
        }

        /// <summary>
        /// Access to an IScene by its index in this SceneList
        /// </summary>
        /// <param name="index"></param>
        /// <returns></returns>
        public IScene this[int index]
        {
            get {
                lock (scenes)
                {
                    // An index outside the list yields null rather than throwing, which
                    // setIndexToStart, the skip loops and the index search rely on to detect the
                    // end.
                    if (index >= 0 && index < scenes.Count)
                    {
                        IScene scene = this.scenes[index];
                        // A scene whose SceneIndex disagrees with its position triggers a full
                        // renumbering, which also rewrites trigger metadata on the stack; the
                        // scene found by position is still returned.
                        if (scene.SceneIndex != index)
                        {
                            log.Debug("Something is wrong here! SceneIndex out of Sync.");
                            assignSceneIndexes();
                        }
                        return scene;
                    }
                    return null;
                }
            }
        }

        /// <summary>
        /// Access to an IScene by its ID 
        /// </summary>
        /// <param name="sceneID"></param>
        /// <returns></returns>
        public IScene this[string sceneID]
        {
            get
            {
                // A null or empty ID returns null without taking the lock; otherwise the first
                // scene with an equal ID is returned by a linear search.
                if (string.IsNullOrEmpty(sceneID))
                {
                    return null;
                }
                lock (scenes)
                {
                    return scenes.FirstOrDefault(c => sceneID.Equals(c.ID));
                }
            }
        }

        /// <summary>
        /// Returns true if SceneList is currently in Release Fading, else false.
        /// </summary>
        public bool IsReleasing
        {
            get
            {
                // True only while the release fade runs downward; once goBack reverses it with
                // registerFadeIn this reports false although releaseFadeable is still set.
                return releaseFadeable != null && !releaseFadeable.FadeIn;
            }
        }

        /// <summary>
        /// List of <see cref="IScene"/> in the SceneList
        /// </summary>
        public SynchronizedReadOnlyCollection<IScene> Scenes
        {
            get
            {
                // Builds a new synchronized read-only wrapper over the live scenes list on each
                // call, so later inserts and removals show through it.
                return new SynchronizedReadOnlyCollection<IScene>(this.scenes, "SceneList.Scenes");
            }
        }

        public ReadOnlyCollection<IGUIScene> GUIScenes
        {
            get
            {
                // Copies the current scenes into a new list cast to IGUIScene; unlike Scenes, this
                // result does not follow later changes.
                return Scenes.Cast<IGUIScene>().ToList().AsReadOnly();
            }
        }

        /// <summary>
        /// Index and NextIndex are set through setIndex, setNextIndex and setNewIndex; each setter
        /// sends a SceneChangedMessage carrying both values, so changing both sends two messages,
        /// the first still holding the old NextIndex.
        /// </summary>
        private int _index = -1;
        /// <summary>
        /// Index of the current running Scene or -1 if Scenelist is not running or has not reached the first Scene
        /// </summary>
        public int Index
        {
            get
            {
                return _index;
            }

            private set
            {
                if (!object.Equals(_index, value))
                {
                    this._index = value;
                    OnPropertyChanged(new PropertyChangedEventArgs("Index", value));
                    sendSceneChangedMessage();
                }
            }
        }

        private int _nextIndex = -1;
        /// <summary>
        /// Index of the next Scene that will run 
        /// </summary>
        public int NextIndex
        {
            get
            {
                return _nextIndex;
            }

            private set
            {
                // Like Index, a change notifies listeners and sends the current and next index
                // with the next scene's fade, delay and duration.
                if(value != _nextIndex) { 
                    this._nextIndex = value;
                    OnPropertyChanged(new PropertyChangedEventArgs("NextIndex", value));
                    sendSceneChangedMessage();
                }
            }
        }

        /// <summary>
        /// INCALCULABLE before any start, VALID while the index points at a usable scene, FINISHED
        /// when no further scene follows; validNextIndex and insertScene consult the next-index
        /// state.
        /// </summary>
        private ESceneListIndexState _indexState = ESceneListIndexState.INCALCULABLE;
        private ESceneListIndexState _nextIndexState = ESceneListIndexState.INCALCULABLE;
        /// <summary>
        /// Set to GOTO by load; play then starts at the loaded NextIndex and go jumps to it with
        /// goToInternal instead of firing the regular next trigger.
        /// </summary>
        private ESceneListIndexReason _nextIndexReason = ESceneListIndexReason.START;

        #endregion //Properties
        /// <summary>
        /// BOUNCE direction flag: false while stepping forward through the list, true while
        /// stepping back. getPossibleIndexInternal flips it at the ends, so even asking for the
        /// next index can change it.
        /// </summary>
        private bool bounceFlag = false;
        /// <summary>
        /// Set when the last scene finishes under RELEASE_AT_CYCLE_END; the next go then calls stop
        /// instead of advancing. insertScene, goToInternal, load and an immediate stop clear it.
        /// </summary>
        private bool _stopRequested = false;
        /// <summary>
        /// Current stomp state; changed only while playing, so a stomp request while stopped
        /// returns true but leaves it unchanged.
        /// </summary>
        private bool _stomped = false;

        #region Methods
        /// <summary>
        /// Rewinds to the state before the first scene: Index becomes -1 and NextIndex the first
        /// enabled scene found from index 0. With scene 0 disabled and scene 1 enabled, NextIndex
        /// becomes 1; an empty list or one without enabled scenes ends with NextIndex -1 and
        /// FINISHED.
        /// </summary>
        private void setIndexToStart()
        {
            setIndex(-1, ESceneListIndexState.INCALCULABLE);
            int tmpIndex = 0;

            // Walks with getNextIndex, which follows the play mode and returns -1 when nothing
            // usable remains, ending the loop.
            while (tmpIndex >= 0 && (this[tmpIndex] == null || !((IGUIScene) this[tmpIndex]).GUISceneEnabled))
            {
                tmpIndex = getNextIndex(tmpIndex);
            }

            // tmpIndex may be -1 here; the indexer returns null for it, which selects the FINISHED
            // branch.
            if (this[tmpIndex] != null)
            {
                setNextIndex(tmpIndex, ESceneListIndexState.VALID);
            } else
                setNextIndex(-1, ESceneListIndexState.FINISHED);
        }

        /// <summary>
        /// The property is assigned before the state field, so listeners notified by the setter
        /// still see the previous state.
        /// </summary>
        private void setIndex(int index, ESceneListIndexState state)
        {
            this.Index = index;
            this._indexState = state;
        }

        private void setNextIndex(int index, ESceneListIndexState state)
        {
            this.NextIndex = index;
            this._nextIndexState = state;

        }

        /// <summary>
        /// When NextIndex is -1 or points at no scene, zero is sent for fade, delay and duration.
        /// </summary>
        private void sendSceneChangedMessage()
        {
            IScene nextScene = this[_nextIndex];
            if (nextScene == null)
                OnSceneChanged(new SceneChangedMessage(ID, _index, _nextIndex, 0, 0, 0));
            else
                OnSceneChanged(new SceneChangedMessage(ID, _index, _nextIndex, nextScene.SceneFadeTime, nextScene.SceneDelayTime, nextScene.SceneDuration));
        }

        /// <summary>
        /// Mixer register created by createNewRegister and disposed by disposeRegister; null while
        /// stopped. Creating, disposing and playing through it take playRegisterLocker.
        /// </summary>
        protected IMixerRegister PlayRegister { get; set; }

        public void registerList()
        {
            // Makes this list's messages available through the message manager under ProducerID.
            MessageManager.getInstance().registerMessageProducer(this);
        }

        public void unregisterList()
        {
            // Unregistering a list that is not registered is ignored, so calling this twice, or
            // from DisposeHook after an earlier call, does not throw.
            try
            {
                MessageManager.getInstance().deregisterMessageProducer(this);
            }
            catch (NotRegisteredException) { }
        }
        #endregion

        #region Actions

        /// <summary>
        /// Applies defaults to a new scene. For each property the configured default is used when
        /// its source is CONFIG or no last value was recorded; otherwise the last value the user
        /// entered on any scene is used. For the trigger an EMPTY last value also counts as
        /// missing. A null scene is ignored.
        /// </summary>
        private void setSceneDefaultValues(IScene scene)
        {
            if (scene == null)
                return;
            // Entry change events are suspended while the properties are set and resumed at the
            // end. insertScene subscribes to PropertyChanged before calling this, so any property
            // change the scene raises here passes through Scene_PropertyChanged.
            scene.SuspendEntryChangedEvent();

            if (DefaultActiveSource == ESceneListDefaultSource.CONFIG || _lastActive == null)
                scene.GUISceneEnabled = DefaultActive;
            else
                scene.GUISceneEnabled = _lastActive.Value;
            if (DefaultAutoprepareSource == ESceneListDefaultSource.CONFIG || _lastAutoprepare == null)
                scene.GUIAutoprepareEnabled = DefaultAutoprepare;
            else
                scene.GUIAutoprepareEnabled = _lastAutoprepare.Value;
            if (DefaultTakeFadesSource == ESceneListDefaultSource.CONFIG || _lastTakeFades == null)
                scene.TakeFades = DefaultTakeFades;
            else
                scene.TakeFades = _lastTakeFades.Value;
            if (DefaultCommentSource == ESceneListDefaultSource.CONFIG || _lastComment == null)
                scene.GUIComment = DefaultComment;
            else
                scene.GUIComment = _lastComment;
            if (DefaultDelayTimeSource == ESceneListDefaultSource.CONFIG || _lastDelayTime == null)
                scene.Delay = DefaultDelayTime;
            else
                scene.Delay = _lastDelayTime;
            if (DefaultDelayDownTimeSource == ESceneListDefaultSource.CONFIG || _lastDelayDownTime == null)
                scene.DelayDown = DefaultDelayDownTime;
            else
                scene.DelayDown = _lastDelayDownTime;
            if (DefaultFadeTimeSource == ESceneListDefaultSource.CONFIG || _lastFadeTime == null)
                scene.Fade = DefaultFadeTime;
            else
                scene.Fade = _lastFadeTime;
            if (DefaultFadeDownTimeSource == ESceneListDefaultSource.CONFIG || _lastFadeDownTime == null)
                scene.FadeDown = DefaultFadeDownTime;
            else
                scene.FadeDown = _lastFadeDownTime;
            if (DefaultNameSource == ESceneListDefaultSource.CONFIG || _lastName == null)
                scene.Name = DefaultName;
            else
                scene.Name = _lastName;
            if (DefaultTriggerSource == ESceneListDefaultSource.CONFIG || _lastTrigger == null || TriggerValue.EMPTY.Equals(_lastTrigger))
                scene.GUITriggerValue = DefaultTrigger;
            else
                scene.GUITriggerValue = _lastTrigger.Value;
            
            scene.ResumeEntryChangedEvent();

            
        }

        /// <summary>
        /// Attaches a trigger to a scene of this list and registers the scene with it under the
        /// given trigger name and value, returning the trigger's values on success and EMPTY
        /// otherwise, including for a scene not in the list.
        /// </summary>
        public override TriggerValue setSceneTrigger(IScene scene, string name, string trigger)
        {
            lock (scenes)
            {
                if (Scenes.Contains(scene))
                {
                    try
                    {
                        ISceneTrigger sceneTrigger = SceneTriggerManager.getInstance().getTriggerInstance(this, name, trigger);

                        // The trigger instance may be shared between scenes; removing the handler
                        // before adding it keeps exactly one subscription of this list however
                        // often the same instance is returned.
                        sceneTrigger.SceneTriggered -= SceneTrigger_SceneTriggered;
                        sceneTrigger.SceneTriggered += SceneTrigger_SceneTriggered;
                        // The old trigger is deregistered only when a different instance replaces
                        // it; with the same instance the scene stays registered and registerScene
                        // is called again with the new values.
                        if (scene.Trigger != null)
                        {
                            if (!scene.Trigger.EqualsReferential(sceneTrigger))
                            {
                                scene.Trigger.deregisterScene(scene);
                                scene.Trigger = sceneTrigger;
                            }
                        } else
                        {
                            scene.Trigger = sceneTrigger;
                        }

                        if (scene.Trigger.registerScene(scene, name, trigger))
                            return scene.Trigger.getTriggerValues(scene);
                    }
                    catch (NotRegisteredException e)
                    {
                        log.Warn("Unable to set Trigger Value: {0}", e, e.Message);
                    }
                    finally
                    {
                        // Runs on success, on failure and on the early return alike, so the
                        // stack's autoprepare metadata for this scene's index always reflects the
                        // trigger now attached.
                        copyTriggerMetadataToOutputValueStack(scene.SceneIndex);
                    }
                }
                return TriggerValue.EMPTY;
            }
        }

        public override TriggerValue getSceneTrigger(IScene scene)
        {

            // Returns EMPTY for a scene not in the list or one without a trigger.
            lock (scenes)
            {
                if (Scenes.Contains(scene))
                    if(scene.Trigger != null)
                        return scene.Trigger.getTriggerValues(scene);
                return TriggerValue.EMPTY;
            }
        }

        /// <summary>
        /// Appends with defaults and no explicit trigger; index -1 is mapped to the end by
        /// insertScene.
        /// </summary>
        public bool addScene(IScene scene)
        {
            return insertScene(scene, -1);
        }

        /// <summary>
        /// With setDefaults false, as used by loading, the scene keeps the values it already has.
        /// </summary>
        public bool addScene(IScene scene, bool setDefaults)
        {
            return insertScene(scene, -1, TriggerValue.EMPTY, setDefaults);
        }
        public bool addScene(IScene scene, TriggerValue trigger, bool setDefaults)
        {
            return insertScene(scene, -1, trigger, setDefaults);
        }

        public bool insertScene(IScene scene, int index)
        {
            return insertScene(scene, index, TriggerValue.EMPTY, true);
        }

        /// <summary>
        /// Inserts a scene and keeps running playback consistent. A null scene throws
        /// ArgumentNullException, a disposed one InvalidOperationException, and a scene already in
        /// the list returns false without changes. An index below 0 or above the count appends.
        /// </summary>
        public bool insertScene(IScene scene, int index, TriggerValue trigger, bool setDefaults)
        {

            if (scene == null)
                throw new ArgumentNullException("scene");
            if (scene.IsDisposed)
                throw new InvalidOperationException("Can't add disposed Scene: " + scene.Name);

            // Clears a pending end-of-cycle stop, so the next go advances instead of stopping.
            this._stopRequested = false;

            lock (scenes)
            {
                if (!scenes.Contains(scene))
                {
                    if (index < 0 || index > scenes.Count)
                        index = scenes.Count;


                    scenes.Insert(index, scene);
                    scene.SceneContainer = this;
                    // Scene events are wired before defaults are applied; SceneChanged is
                    // subscribed only at the end, after the stack has been updated.
                    scene.SceneWaiting += Scene_SceneWaiting;
                    scene.PropertyChanged += Scene_PropertyChanged;
                    scene.SceneBypassed += Scene_SceneBypassed;
                    scene.ScenePlayed += Scene_ScenePlayed;
                    if (setDefaults)
                        setSceneDefaultValues(scene);
                    // An explicit trigger value overrides whatever trigger the defaults set.
                    if (!TriggerValue.EMPTY.Equals(trigger))
                        scene.GUITriggerValue = trigger;
                    // Renumbers every SceneIndex after the insertion and refreshes trigger
                    // metadata for all indices on the stack.
                    this.assignSceneIndexes();

                    // index is already normalized above, so assignSceneNumber receives the real
                    // insertion position.
                    if (scene.GUINumber == null)
                        this.assignSceneNumber(scene, index);

                    // The first scene of an empty list becomes NextIndex, so a later play or go
                    // finds it.
                    if (scenes.Count == 1)
                        this.setIndexToStart();
                    // While running, the stack's per-index entries follow the insertion: inserted
                    // before the current scene, the values are inserted so later entries shift;
                    // inserted after it, every entry from that position on is removed so those
                    // scenes are filled again when played forward; at the current index the entry
                    // is overwritten.
                    if (State != ESceneListState.STOPPED)
                    {
                        if (index < Index)
                        {
                            _stack.insertOutputValues(index, scene.GetOutputValues(ref this.Timestamp), null);
                        }
                        else if (index > Index)
                        {
                            for (int i = index; i < scenes.Count; i++)
                            {
                                _stack.removeOutputValues(i, false, null);
                            }
                        }
                        else
                        {
                            _stack.setOutputValues(index, scene.GetOutputValues(ref this.Timestamp), null);
                        }
                        _stack.setAutoprepareEnabled(index, scene.GUIAutoprepareEnabled);
                        // Appending directly after a current scene whose next state was FINISHED
                        // recomputes NextIndex. Example: three scenes, Index 2 and FINISHED,
                        // inserting at 3 gives a count of 4, so setNewIndex(2) makes NextIndex 3
                        // and VALID.
                        if (index == scenes.Count - 1 && Index == index - 1 && _nextIndexState == ESceneListIndexState.FINISHED)
                        {
                            setNewIndex(Index);
                        }

                    }

                    scene.SceneChanged += Scene_SceneChanged;
                    // The INSERTION message makes OnScenelistChanged recompute the scenes' start
                    // times before listeners run.
                    this.OnScenelistChanged(new ScenelistChangedMessage(this.ID, ScenelistChangedMessage.EChangeType.INSERTION, index, null, scene.ID));
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Removes a scene, detaching its handlers and container, dropping its stack entry and
        /// moving the indices if they pointed at it; returns false for a scene not in the list.
        /// </summary>
        public bool removeScene(IScene scene)
        {
            lock (scenes)
            {
                if (scenes.Contains(scene))
                {
                    int i = scenes.IndexOf(scene);
                    scene.SceneWaiting -= Scene_SceneWaiting;
                    scene.PropertyChanged -= Scene_PropertyChanged;
                    scene.SceneBypassed -= Scene_SceneBypassed;
                    scene.SceneChanged -= Scene_SceneChanged;
                    scene.ScenePlayed -= Scene_ScenePlayed;
                    scene.SceneContainer = null;

                    // The stack entry is removed before the list entry, at the same position i.
                    _stack.removeOutputValues(i, true, null);

                    scenes.RemoveAt(i);

                    // Removing the current scene makes the previous usable scene current and
                    // recomputes NextIndex from it. In NORMAL mode, removing current scene 2 makes
                    // Index 1, and removing current scene 0 gives Index -1 with NextIndex the
                    // first enabled scene. Removing the next scene only recomputes NextIndex from
                    // Index.
                    if (Index == i)
                    {
                        setNewIndex(getPreviousIndex(i));
                    }
                    else if (NextIndex == i)
                    {
                        // Scenes after i still carry their old SceneIndex here; the int indexer
                        // notices the mismatch and renumbers on the way.
                        int next = getNextIndex(Index);
                        setNextIndex(next, next >= 0 ? ESceneListIndexState.VALID : ESceneListIndexState.FINISHED);
                    }

                    // The final renumbering also refreshes the stack's trigger metadata for every
                    // index.
                    assignSceneIndexes();

                    this.OnScenelistChanged(new ScenelistChangedMessage(this.ID, ScenelistChangedMessage.EChangeType.DELETION, i, null, scene.ID));
                    return true;
                }
            }
            return false;
        }


        public bool removeAll()
        {
            bool retVal = true;
            lock (scenes)
            {
                // Removes from the end so positions still to be visited do not shift. The
                // non-short-circuit & keeps removing after a failure; the result is true only if
                // each removal succeeded, and true for an empty list.
                for (int i = scenes.Count - 1; i >= 0; i--)
                {
                    IScene scene = scenes[i];
                    retVal = retVal & this.removeScene(scene);
                }
            }
            return retVal;
        }

        /// <summary>
        /// Moves the scene with the given ID to destIndex, clamped to the count when out of range.
        /// Unknown IDs and a move to the scene's own index return false; after a successful move
        /// indices are renumbered and a MOVING message carries destination and source.
        /// </summary>
        public bool moveScene(string sceneId, int destIndex)
        {
            lock (scenes)
            {
                IScene scene = this[sceneId];
                if (scene != null)
                {
                    int sourceIndex = scene.SceneIndex;
                    if (destIndex < 0 || destIndex > scenes.Count)
                        destIndex = scenes.Count;
                    if (destIndex != sourceIndex)
                    {
                        bool success = scenes.Move(destIndex, scene);
                        if (success)
                        {
                            assignSceneIndexes();
                            OnScenelistChanged(new ScenelistChangedMessage(this.ID, ScenelistChangedMessage.EChangeType.MOVING, destIndex, sourceIndex, scene.ID));
                        }
                        return success;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Writes each scene's position into SceneIndex, then copies trigger metadata for every
        /// index to the stack, since that metadata is stored by index.
        /// </summary>
        private void assignSceneIndexes()
        {
            lock (scenes)
            {
                for (int i = 0; i < scenes.Count; i++)
                    scenes[i].SceneIndex = i;
            }
            copyTriggerMetadataToOutputValueStack();
        }

        private void copyTriggerMetadataToOutputValueStack(int? index = null)
        {
            // With index null the lifted comparison null >= 0 is false, so the else branch
            // refreshes every index; a negative index does the same. With a valid index the
            // scene's trigger metadata is stored for it, or null when there is no scene or
            // trigger.
            if (index >= 0)
            {
                IScene scene = this[index.Value];
                if (scene != null && scene.Trigger != null)
                {
                    TriggerMetadata data = scene.Trigger.getTriggerMetadata(scene);
                    _stack.setTriggerMetadataForAutoprepare(scene.SceneIndex, data);
                }
                else
                {
                    _stack.setTriggerMetadataForAutoprepare(index.Value, null);
                }
            }
            else
            {
                lock (scenes)
                {
                    for (int i = 0; i < scenes.Count; i++)
                        copyTriggerMetadataToOutputValueStack(i);
                }
            }
        }

        /// <summary>
        /// Renumbers all scenes 1, 2, 3 and so on in list order, replacing existing numbers.
        /// </summary>
        public void reassignSceneNumbers()
        {
            lock (scenes)
            {
                for (int i = 0; i < scenes.Count; i++)
                    scenes[i].GUINumber = SceneNumber.FromInt(i + 1);
            }
        }

        /// <summary>
        /// Chooses a GUINumber for a newly inserted scene from its neighbours in the list, which
        /// already contains it: the only scene gets "1", the last scene a number recommended after
        /// its predecessor, the first a number before its successor, and any other a number between
        /// both.
        /// </summary>
        private void assignSceneNumber(IScene scene, int index)
        {
            lock (scenes)
            {
                // A negative index leaves the number unset.
                if (index < 0)
                { //Dirty Hack to make imports of old configurations work
                    return;
                }
                if (Scenes.Count == 1)
                {
                    scene.GUINumber = SceneNumber.FromString("1");
                    return;
                }
                if (Scenes.Count == index + 1)
                {
                    scene.GUINumber = SceneNumber.GetRecommendedNumber(Scenes[index - 1].GUINumber, null);
                    return;
                }
                if (index == 0)
                {
                    scene.GUINumber = SceneNumber.GetRecommendedNumber(null, Scenes[index + 1].GUINumber);
                    return;
                }
                scene.GUINumber = SceneNumber.GetRecommendedNumber(Scenes[index - 1].GUINumber, Scenes[index + 1].GUINumber);
                return;
            }
        }

        /// <summary>
        /// Computes SceneStartTime for scenes with a WaitSceneTrigger in index order. position is
        /// the running end time: each scene adds its trigger value to get its start and its
        /// duration to get its end. A "wait" scene after the first takes the previous duration
        /// back, so it counts from the previous start. Example: A with value 100 and duration 50
        /// starts at 100; B with "wait" and value 30 starts at 130, with another trigger name at
        /// 180.
        /// </summary>
        private void calculateSceneStartTimes()
        {
            long position = 0;
            IScene lastScene = null;
            // Scenes with other trigger types are left out, so they neither get a start time here
            // nor shift later ones.
            foreach (AbstractScene scene in Scenes.Where(s => s.Trigger is WaitSceneTrigger).OrderBy(s => s.SceneIndex))
            {
                
                WaitSceneTrigger trigger = scene.Trigger as WaitSceneTrigger;
                if (lastScene != null)
                {
                    if (scene.GUITriggerValue.Trigger.EqualsIgnoreCase("wait",true))
                        position -= lastScene.SceneDuration;
                }
                position += trigger.GetTriggerValue(scene);
                scene.SceneStartTime = position;
                position += scene.SceneDuration;
                lastScene = scene;
            }
        }

        /// <summary>
        /// Starts playing of this SceneList 
        /// </summary>
        public bool play()
        {
            // Starts a stopped list or resumes a paused one and returns true; on a playing list it
            // does nothing and returns true. It throws when disposed, and returns false while
            // another thread holds the monitor or, unless paused, while a release is in progress.
            if (IsDisposed)
                throw new ObjectDisposedException("Scenelist: " + Name);
            if (Monitor.TryEnter(this))
                try
                {
                    lock (releaseLock)
                    {
                        if (releaseFadeable != null && State != ESceneListState.PAUSED)
                        {
                            log.Debug("Already Releasing Cuelist {0}, {1}", this.ID, this.Name);
                            return false;
                        }
                    }
                    switch (State)
                    {
                        // The clock is initialised and the register created before the first
                        // trigger fires, because playScene returns early without a register.
                        case ESceneListState.STOPPED:
                            this.initializeTimestamp();
                            State = ESceneListState.PLAYING;
                            this.createNewRegister();

                            // A scene loaded with load is used if it is still valid; otherwise
                            // prepareIndexForPlay rewinds to the first enabled scene. When neither
                            // finds a scene the list stays PLAYING but no trigger fires.
                            if ((_nextIndexReason == ESceneListIndexReason.GOTO && validNextIndex()) || prepareIndexForPlay())
                            {
                                IScene currentScene = this[NextIndex];
                                currentScene.SceneStartOffset = 0;
                                ScenelistStartActions();
                                // The scene is played only when its trigger raises SceneTriggered,
                                // handled by SceneTrigger_SceneTriggered.
                                currentScene.Trigger.triggerScene(currentScene, ETriggerReason.SCENELIST_START);
                            }
                            break;
                        // Resume: a fresh register timestamp and a running clock, then the trigger
                        // event cached while paused is handled as if it had just arrived.
                        case ESceneListState.PAUSED:
                            this.PlayRegister.Timestamp = SYMEFENMixer.getNewRegisterTimestamp(this.PlayRegister);
                            State = ESceneListState.PLAYING;
                            this.SceneListTimestamp.Stopped = false;

                            if (cachedArgs != null)
                                SceneTrigger_SceneTriggered(null, cachedArgs);
                            cachedArgs = null;
                            break;
                    }
                    return true;
                }
                finally
                {
                    Monitor.Exit(this);
                }
            log.Warn("Unable to play Cuelist {0}, because other Invocation is currently in process", this.Name);
            return false;
        }

        private void ScenelistStartActions() {
            // With AUTOPREPARE, output values of each enabled scene are put on the stack up front
            // at the scene's index, together with its autoprepare flag; the start message is sent
            // in any case.
            if ((Options & ESceneListOptions.AUTOPREPARE) == ESceneListOptions.AUTOPREPARE)
            {
                for (int i = 0; i < scenes.Count; i++)
                {
                    IScene scene = this[i];
                    if (scene.GUISceneEnabled)
                    {
                        Dictionary<DevicePropertyID, IOutputValue> outputValues = scene.GetOutputValues(ref this.Timestamp);
                        if (outputValues != null)
                        {
                            _stack.setOutputValues(i, outputValues, null);
                            _stack.setAutoprepareEnabled(i, scene.GUIAutoprepareEnabled);
                        }
                    }
                }
            }
            OnScenelistStart(new SceneListStartMessage(this.ID));
        }

        /// <summary>
        /// Stops playing of this SceneList (Can not be aborted)
        /// </summary>
        public bool stop()
        {
            // Picks the gentlest stop that applies. When the kernel is neither starting nor
            // running the list stops at once. During a release, a paused list is resumed so the
            // fade goes on, a fade reversed by goBack turns back into a release, and a second stop
            // while fading out stops at once. Otherwise stop(false) starts the release, and a
            // paused list is resumed so that release can run.
            if (Monitor.TryEnter(this))
                try
                {
                    lock (releaseLock)
                    {
                        if (!KernelRunManager.getInstance().KernelStartupOrRunning)
                        {
                            this.stop(true);
                        }
                        else if (releaseFadeable != null)
                        {
                            if (this.State == ESceneListState.PAUSED)
                            {
                                return play();
                            }
                            else if (releaseFadeable.FadeIn)
                            {
                                registerFadeOut();
                                return true;
                            }
                            this.stop(true);
                        }
                        else
                        {
                            // The nested stop and play calls take the monitor again; this succeeds
                            // because the current thread already holds it.
                            if (stop(false) && this.State == ESceneListState.PAUSED)
                                return play();
                        }
                    }
                    return true;
                }
                finally
                {
                    Monitor.Exit(this);
                }
            log.Warn("Unable to stop Cuelist {0}, because other Invocation is currently in process", this.Name);
            return false;
        }

        /// <summary>
        /// Stops playing of this SceneList
        /// </summary>
        /// <param name="stopImmediate">Bypass release fade and stop immediately</param>
        public bool stop(bool stopImmediate)
        {
            // Immediate when asked or when the release time equals a static fanned value of zero;
            // otherwise playReleaseScene starts a release fade and the list stops later from
            // register_FadeFinished. Returns false only when another thread holds the monitor.
            bool retVal;
            if (Monitor.TryEnter(this))
                try
                {
                    if (stopImmediate || object.Equals(this.ReleaseTime, new StaticFannedValue(0)))
                    {
                        lock (releaseLock)
                        {
                            // The running release fade is detached so its finish no longer
                            // triggers another stop.
                            if (releaseFadeable != null)
                            {
                                releaseFadeable.FadeFinished -= register_FadeFinished;
                                releaseFadeable.FadeChanged -= register_FadeChanged;
                                releaseFadeable = null;
                            }
                        }

                        this._stopRequested = false;

                        if (State != ESceneListState.STOPPED)
                        {
                            State = ESceneListState.STOPPED;
                            SceneListTimestamp.Stopped = true;
                        }
                        // Disposing the register and, with RESET_ON_STOP, rewinding the indices
                        // both happen before the stop message reads NextIndex.
                        disposeRegister();
                        Scenes.ForEach(c =>
                        {
                            c.Trigger?.sceneListStopped();
                        });

                        // The flag tells listeners whether NextIndex is -1 at this point.
                        OnScenelistStop(new SceneListStopMessage(this.ID, NextIndex == -1));
                    }
                    else
                        playReleaseScene();

                    retVal = true;
                }
                finally
                {
                    Monitor.Exit(this);
                }
            else
            {
                log.Warn("Unable to stop Cuelist {0}, because other Invocation is currently in process", this.Name);
                retVal = false;
            }
            return retVal;
        }

        public bool pause()
        {
            // Freezes only a PLAYING list by stopping its clock; in any other state it returns
            // true and changes nothing. Trigger events arriving while paused are cached by
            // SceneTrigger_SceneTriggered.
            if (IsDisposed)
                throw new ObjectDisposedException("Scenelist: " + Name);
            if (Monitor.TryEnter(this))
                try
                {
                    if (State == ESceneListState.PLAYING)
                    {
                        State = ESceneListState.PAUSED;
                        SceneListTimestamp.Stopped = true;
                    }
                    return true;
                }
                finally
                {
                    Monitor.Exit(this);
                }
            log.Warn("Unable to pause Cuelist {0}, because other Invocation is currently in process", this.Name);
            return false;
        }

        public bool stomp(bool active)
        {
            // Asking for the current stomp state returns false at once. Otherwise, only while
            // PLAYING, the shared StompFade is switched and pushed into the register again; in
            // other states the call returns true with no effect.
            if (_stomped == active)
                return false;
            else if (Monitor.TryEnter(this))
                try
                {
                    if (State == ESceneListState.PLAYING)
                    {
                        this._stomped = active;
                        _stompScene.Stomping = active;
                        PlayRegister.pushProcessableValue(_stompScene);
                    }
                    return true;
                }
                finally
                {
                    Monitor.Exit(this);
                }
            log.Warn("Unable to stomp Cuelist {0}, because other Invocation is currently in process", this.Name);
            return false;
        }
        /// <summary>
        /// One StompFade per list, reused for each stomp on and off.
        /// </summary>
        private readonly StompFade _stompScene = new StompFade();

        /// <summary>
        /// Resets this SceneList to starting values, that is SceneList
        /// will stop and set its Index and NextIndex Values to the first Scene
        /// </summary>
        public bool reset()
        {
            if (Monitor.TryEnter(this))
                try
                {
                    // Immediate stop; with RESET_ON_STOP disposeRegister has already rewound the
                    // indices, so setIndexToStart is called here only without that option.
                    stop(true);
                    if ((Options & ESceneListOptions.RESET_ON_STOP) == 0)
                        setIndexToStart();
                    return true;
                }
                finally
                {
                    Monitor.Exit(this);
                }
            log.Warn("Unable to reset Cuelist {0}, because other Invocation is currently in process", this.Name);
            return false;
        }

        public bool go()
        {
            // Advances the list one step. It throws when disposed and returns false while
            // releasing or when the monitor is taken.
            if (IsDisposed)
                throw new ObjectDisposedException("Scenelist: " + Name);

            if (Monitor.TryEnter(this))
                try
                {
                    lock (releaseLock)
                    {
                        if (releaseFadeable != null)
                        {
                            log.Debug("Already Releasing Cuelist {0}, {1}", this.ID, this.Name);
                            return false;
                        }
                    }

                    // A stopped or paused list is started or resumed by play, a pending
                    // end-of-cycle stop is carried out, and a loaded index is jumped to.
                    if (!(this.State == ESceneListState.PLAYING))
                    {
                        return play();
                    } else if (_stopRequested)
                    {
                        return stop();
                    }
                    else if (_nextIndexReason == ESceneListIndexReason.GOTO)
                    {
                        goToInternal(_nextIndex, ETriggerReason.GO);
                        return true;
                    }


                    // If the current scene's trigger is still waiting, that trigger is fired
                    // instead of moving to the next scene.
                    IScene currentScene = this[Index];    
                    if(currentScene != null && currentScene.Trigger.IsTriggerWaiting(currentScene)) {
                        currentScene.Trigger.triggerScene(currentScene, ETriggerReason.GO);
                        return true;
                    }

                    // Otherwise the next scene's trigger is fired with GO when validNextIndex
                    // allows; at the end of a NORMAL list nothing happens and true is returned.
                    if (validNextIndex())
                    {
                        IScene scene = this[NextIndex];
                        if (scene != null)
                            scene.Trigger.triggerScene(scene, ETriggerReason.GO);
                    }
                    return true;
                }
                finally
                {
                    Monitor.Exit(this);
                }
            log.Warn("Unable to go Cuelist {0}, because other Invocation is currently in process", this.Name);
            return false;
        }

        public bool goBack()
        {
            // Throws when disposed and returns false when the monitor is taken.
            if (base.IsDisposed)
                throw new ObjectDisposedException("Scenelist: " + Name);

            if (Monitor.TryEnter(this))
                try
                {
                    lock (releaseLock)
                    {
                        // During a release the fade is reversed so the list fades back in over
                        // GoBackTime instead of moving back a scene.
                        if (releaseFadeable != null)
                        {
                            registerFadeIn();
                            return true;
                        }
                    }
                    // The previous index follows the play mode; from Index -1 or 0 in NORMAL mode
                    // it is -1 and goToInternal ignores it, while INFINITE from -1 wraps to the
                    // last scene.
                    goToInternal(getPreviousIndex(Index), ETriggerReason.GOBACK);
                    return true;
                }
                finally
                {
                    Monitor.Exit(this);
                }
            log.Warn("Unable to goBack in Cuelist {0}, because other Invocation is currently in progress", this.Name);
            return false;
        }

        /// <summary>
        /// Tells this SceneList to go to a specific Scene
        /// </summary>
        /// <param name="index">Index of the Scene</param>
        /// <returns></returns>
        public virtual bool goTo(int index)
        {
            // Jumps to a scene by index; unlike go, while releasing it logs and returns true
            // without acting. Indices outside the list are ignored by goToInternal.
            if (base.IsDisposed)
                throw new ObjectDisposedException("Scenelist: " + Name);

            if (Monitor.TryEnter(this))
                try
                {
                    lock (releaseLock)
                    {
                        if (releaseFadeable != null)
                        {
                            log.Debug("Already Releasing Cuelist {0}, {1}", this.ID, this.Name);
                            return true;
                        }
                    }

                    goToInternal(index, ETriggerReason.GOTO);
                    return true;
                }
                finally
                {
                    Monitor.Exit(this);
                }
            log.Warn("Unable to goTo in Cuelist {0}, because other Invocation is currently in progress", this.Name);
            return false;
        }

        private void goToInternal(int index, ETriggerReason reason)
        {
            // Indices outside the list do nothing. A stopped list is started first with a fresh
            // clock, register and start actions, without rewinding the indices; the triggered
            // scene is then played from SceneTriggered.
            if (index >= 0 && index < scenes.Count)
            {
                this._stopRequested = false;
                if (State == ESceneListState.STOPPED)
                {
                    this.initializeTimestamp();
                    this.createNewRegister();
                    State = ESceneListState.PLAYING;
                    ScenelistStartActions();
                }
                IScene scene = this[index];
                if (scene != null && scene.Trigger != null)
                    scene.Trigger.triggerScene(scene, reason);
            }
        }

        public virtual bool goNext(int index)
        {
            // Acts only while playing or when GoNextBehavior has START. With STOP_AT_LAST it
            // behaves as go and ignores index; otherwise a valid index is jumped to with GONEXT.
            // It returns true even when nothing happened, and false only when the monitor is
            // taken.
            if (base.IsDisposed)
                throw new ObjectDisposedException("Scenelist: " + Name);
            if (Monitor.TryEnter(this))
                try
                {
                    lock (releaseLock)
                    {
                        if (releaseFadeable != null)
                        {
                            log.Debug("Already Releasing Cuelist {0}, {1}", this.ID, this.Name);
                            return true;
                        }
                    }

                    if (State == ESceneListState.PLAYING || (GoNextBehavior & EGoNextBehavior.START) != 0)
                    {
                        if ((GoNextBehavior & EGoNextBehavior.STOP_AT_LAST) != 0)
                        {
                            return go();
                        } else if (index >= 0 && index < scenes.Count)
                        {
                            goToInternal(index, ETriggerReason.GONEXT);
                        }
                    }
                    return true;
                }
                finally
                {
                    Monitor.Exit(this);
                }
            log.Warn("Unable to goNext in Cuelist {0}, because other Invocation is currently in progress", this.Name);
            return false;
        }

        /// <summary>
        /// Sets the given index as the next to trigger
        /// </summary>
        /// <param name="index"></param>
        public virtual void load(int index)
        {
            // Marks an enabled scene as the next one to play without starting anything; a disabled
            // or missing index is ignored. The GOTO reason makes play start there and go jump
            // there.
            if (IsDisposed)
                throw new ObjectDisposedException("Scenelist: " + Name);
            if (Monitor.TryEnter(this))
                try
                {
                    lock (releaseLock)
                    {
                        if (releaseFadeable != null)
                        {
                            log.Debug("Already releasing Cuelist {0}, {1}", this.ID, this.Name);
                            return;
                        }
                    }

                    if (this[index] != null && this[index].GUISceneEnabled)
                    {
                        _stopRequested = false;
                        setNextIndex(index, ESceneListIndexState.VALID);
                        _nextIndexReason = ESceneListIndexReason.GOTO;
                    }
                }
                finally
                {
                    Monitor.Exit(this);
                }
            else
                log.Warn("Unable to load in Cuelist {0}, because other Invocation is currently in progress", this.Name);
        }

        /// <summary>
        /// Plays the scene at newIndex, coming from oldIndex, at the given offset: it chooses fade
        /// timings, skips disabled scenes, updates the indices and then takes the again, forward or
        /// backward path by comparing indices.
        /// </summary>
        private void playScene(int newIndex, int oldIndex, long newSceneOffset, ETriggerReason reason)
        {
            lock (playRegisterLocker)
            {
                // A null register means the list was stopped meanwhile, so the trigger event is
                // dropped.
                if (PlayRegister == null) //could happen, after StopAll
                    return;

                EGotoOptions options = EGotoOptions.NONE;
                FadeDelayTimings timing = null;
                // GOTO and GONEXT use GoToTime and GOBACK uses GoBackTime, placed in the first,
                // second and fifth timing positions with zeros elsewhere, unless the matching
                // TAKE_FADES option is set. Other reasons keep a null timing.
                switch (reason)
                {
                    case ETriggerReason.GOTO:
                    case ETriggerReason.GONEXT:
                        options = EGotoOptions.ADJUST_RUNNING_TIMINGS;
                        if ((Options & ESceneListOptions.GOTO_TAKE_FADES) == 0)
                            timing = new FadeDelayTimings(GoToTimeInternal, GoToTimeInternal, 0, 0, GoToTimeInternal, 0);
                        break;
                    case ETriggerReason.GOBACK:
                        if ((Options & ESceneListOptions.GOBACK_TAKE_FADES) == 0)
                            timing = new FadeDelayTimings(GoBackTimeInternal, GoBackTimeInternal, 0, 0, GoBackTimeInternal, 0);
                        break;
                }

                //Skip disabled Scenes
                while (!((this[newIndex] is IGUIScene) && (this[newIndex] as IGUIScene).GUISceneEnabled))
                {
                    newIndex = getNextIndex(newIndex);
                }

                IScene newScene = this[newIndex];
                // Index and NextIndex are updated before the stack moves, so messages sent by the
                // setters already name the new scene.
                setNewIndex(newIndex);
                newScene.SceneStartOffset = newSceneOffset;

                PropertyFadeDelayTimings propertyTimings = null;

                // A scene with TakeFades replaces the timing chosen above: the first fanned value
                // of its fade, fade-down, delay and delay-down becomes the general timing, and
                // each index present on the stack gets per-property timings from its scene,
                // computed in a context built from the new scene's times.
                if (newScene.TakeFades)
                {
                    OutputValuesContext context = new OutputValuesContext(newScene.Fade, newScene.FadeDown, newScene.Delay, newScene.DelayDown);

                    propertyTimings = new PropertyFadeDelayTimings();
                    long delay = Convert.ToInt64(newScene.Delay.getFannedValues(1)[0]);
                    long delayDown = Convert.ToInt64(newScene.DelayDown.getFannedValues(1)[0]);
                    long fade = Convert.ToInt64(newScene.Fade.getFannedValues(1)[0]);
                    long fadeDown = Convert.ToInt64(newScene.FadeDown.getFannedValues(1)[0]);
                    timing = new FadeDelayTimings(fade, fadeDown, delay,  delayDown, fade, delay);
                    // Indices without a stack entry are skipped, as are positions without a scene.
                    for (int i = Scenes.Count - 1; i >= 0; i--)
                    {
                        if (!_stack.IsIndexExisting(i))
                            continue;
                        IScene cScene = this[i];
                        if (cScene == null)
                            continue;
                        Dictionary<DevicePropertyID, EntryFadeDelayTimings> fdRes = new Dictionary<DevicePropertyID, EntryFadeDelayTimings>();
                        cScene.GetTimes(fdRes, context);
                        propertyTimings.Timings[i] = fdRes.ToDictionary(c => c.Key, c => c.Value.ContextTimings);
                    }
                    
                    
                    // Both flags are added to any flag the GOTO or GONEXT case already set.
                    options |= EGotoOptions.ADJUST_RUNNING_TIMINGS | EGotoOptions.DONT_OVERWRITE_TIMING_FOR_NEW_VALUES;
                } 

                bool retVal = true;


                // With LastUsedUpdate START each played scene refreshes the register timestamp.
                if (LastUsedUpdate == ELastUsedUpdate.START)
                {
                    //Update Register Timestamp
                    this.PlayRegister.Timestamp = SYMEFENMixer.getNewRegisterTimestamp(this.PlayRegister);
                }

                // The same index replays, a higher index plays forward with bypasses, and a lower
                // one plays backward.
                if (newIndex == oldIndex)
                {
                    log.Debug("Playing Cuelist {2} Scene {0} again, TriggerReason: {1}", newIndex, reason, Name);
                    playSceneAgain(newScene, newSceneOffset, reason, timing, propertyTimings, options);
                }
                else if (newIndex > oldIndex)
                {
                    log.Debug("Playing Cuelist {2} Forward {0} --> {1}", oldIndex, newIndex, Name);
                    playSceneForward(newScene, oldIndex, newSceneOffset, reason, timing, propertyTimings, options);
                }
                else if (newIndex < oldIndex)
                {
                    log.Debug("Playing Cuelist {2} Backward {0} <-- {1}", newIndex, oldIndex, Name);
                    playSceneBackward(newScene, oldIndex, newSceneOffset, reason, timing, propertyTimings, options);
                }
                else
                {
                    log.Debug("Could not Play {2}: NewIndex: {0}, OldIndex: {1}", newIndex, oldIndex, Name);
                    retVal = false;
                }
                if (retVal)
                {
                    log.Debug("After Play {1}: {0}", newIndex, Name);
                }
            }
        }

        private void playSceneAgain(IScene newScene, long newSceneOffset, ETriggerReason reason, FadeDelayTimings timing, PropertyFadeDelayTimings propertyTimings, EGotoOptions options)
        {
            // Prepares the triggers of the scenes after this one again. Only GOTO and GONEXT move
            // the stack, always with GoTo timings and not with the timing passed in; other reasons
            // leave the stack as it is.
            int _index = newScene.SceneIndex;
            prepareTrigger(_index + 1);
            if (reason == ETriggerReason.GOTO || reason == ETriggerReason.GONEXT)
            {
                _stack.goTo(_index, options, newSceneOffset, new FadeDelayTimings(GoToTimeInternal, GoToTimeInternal, 0, 0, GoToTimeInternal, 0), propertyTimings);
            }
        }

        private void playSceneForward(IScene newScene, int oldIndex, long newSceneOffset, ETriggerReason reason, FadeDelayTimings timings, PropertyFadeDelayTimings propertyTimings, EGotoOptions options)
        {
            int _newIndex = newScene.SceneIndex;
            // Throws ArgumentException when the new scene is not after oldIndex.
            if (_newIndex <= oldIndex)
                throw new ArgumentException();
            // Walks back from the new scene to the one after oldIndex. Example: from 1 to 4, scene
            // 4 is played and scenes 3 and 2 are bypassed forward; disabled scenes are passed over
            // silently.
            for (int index = _newIndex; index >= oldIndex + 1; index--)
            {
                IScene scene = this[index];
                if (scene.GUISceneEnabled)
                {
                    if (index == _newIndex)
                        scene.play();
                    else //IMPORTANT
                        scene.bypass(ESceneBypassedType.BYPASS_FORWARD);

                    // Enabled scenes without a stack entry get their output values and autoprepare
                    // flag written before the stack moves; an empty result writes nothing and logs
                    // a warning.
                    if (!_stack.IsIndexExisting(index))
                    {
                        Dictionary<DevicePropertyID, IOutputValue> outputValues = scene.GetOutputValues(ref Timestamp);
                        if (LumosTools.NotEmpty(outputValues))
                        {
                            _stack.setOutputValues(index, outputValues, null);
                            _stack.setAutoprepareEnabled(index, scene.GUIAutoprepareEnabled);
                        }
                        else {
                            log.Warn("Cue {0} of Type {1} returned empty OutputValues. This can cause unintended behaviour.", scene.Name, scene.GetType());
                        }
                           
                    }
                }
            }
            // The stack moves once, to the new index, after all entries are in place.
            _stack.goTo(_newIndex, options, newSceneOffset, timings, propertyTimings);
        }

        private void playSceneBackward(IScene newScene, int oldIndex, long newSceneOffset, ETriggerReason reason, FadeDelayTimings timings, PropertyFadeDelayTimings propertyTimings, EGotoOptions options)
        {
            int _newIndex = newScene.SceneIndex;
            // Throws ArgumentException when the new scene is not before oldIndex.
            if (_newIndex >= oldIndex)
                throw new ArgumentException();
            prepareTrigger(_newIndex + 1);
            // Example: from 5 back to 2, scenes 4 and 3 are bypassed backward and scene 2 is
            // played. No output values are written here; only the stack's goTo follows.
            for (int index = oldIndex - 1; index >= _newIndex; index--)
            {
                IScene scene = this[index];
                if (scene.GUISceneEnabled)
                {
                    if (index == _newIndex)
                        scene.play();
                    else //IMPORTANT
                        scene.bypass(ESceneBypassedType.BYPASS_BACKWARD);
                }
            }
            _stack.goTo(_newIndex, options, newSceneOffset, timings, propertyTimings);
        }


        #region ReleaseScene stuff
        /// <summary>
        /// Guards releaseFadeable; the transport methods check it under this lock before acting.
        /// </summary>
        private readonly object releaseLock = new object();
        private void playReleaseScene()
        {
            // Does nothing without a register or when stopped, and only one release can run at a
            // time.
            if (PlayRegister == null) //could happen, after StopAll
                return;

            if (State == ESceneListState.STOPPED)
            {
                return;
            }

            lock (releaseLock)
            {
                if (releaseFadeable != null)
                {
                    log.Debug("Already Releasing Cuelist {0}, {1}", this.ID, this.Name);
                    return;
                }
                // The release fades out over the first fanned value of ReleaseTime, starting at
                // the list's current timestamp delta; register_FadeFinished and
                // register_FadeChanged follow its progress.
                MixerFadeDecorator fadeable = new MixerFadeDecorator() { FadeTime = Convert.ToInt64(this.ReleaseTime.getFannedValues(1)[0]), FadeIn = false };

                this.releaseFadeable = fadeable;
                fadeable.SceneOffset = SceneListTimestamp.Timestamp100NanosecondsDelta;

                fadeable.FadeFinished += register_FadeFinished;
                fadeable.FadeChanged += register_FadeChanged;

                PlayRegister.pushProcessableValue(fadeable);
            }
        }

        private void prepareTrigger(int startIndex)
        {
            // Prepares triggers from startIndex up to the second-to-last scene, as the bound is
            // the count minus one. Example: five scenes and startIndex 2 prepare scenes 2 and 3.
            for (int index = startIndex; index < scenes.Count - 1; index++)
            {
                IScene scene = this[index];
                    if (scene != null && scene.Trigger != null)
                    scene.Trigger.preparePlay(scene);
            }
        }

        private void registerFadeIn()
        {
            // Reverses the release so the list fades back in over the first GoBackTime value; when
            // that finishes the fade object is discarded and the list keeps playing.
            releaseFadeable.FadeIn = true;
            releaseFadeable.FadeTime = Convert.ToInt64(this.GoBackTime.getFannedValues(1)[0]);
        }

        private void registerFadeOut()
        {
            // Turns a reversed release into a fade out again, over the first ReleaseTime value.
            releaseFadeable.FadeIn = false;
            releaseFadeable.FadeTime = Convert.ToInt64(this.ReleaseTime.getFannedValues(1)[0]);
        }

        private void register_FadeFinished(object sender, EventArgs args)
        {
            lock (releaseLock)
            {
                // A finished fade in cancels the release: handlers are removed and the fade is
                // disposed and cleared, so transport calls work again. A finished fade out stops
                // the list immediately on a thread-pool thread.
                if (releaseFadeable != null)
                {
                    if (releaseFadeable.FadeIn)
                    {
                        releaseFadeable.FadeFinished -= register_FadeFinished;
                        releaseFadeable.FadeChanged -= register_FadeChanged;
                        releaseFadeable.Dispose();
                        releaseFadeable = null;
                    }
                    else
                        ThreadPool.QueueUserWorkItem(o =>
                        {
                            // The pool thread waits for the instance lock instead of failing
                            // TryEnter, so the stop happens after any running transport call;
                            // stop(true) then enters the monitor again on the same thread.
                            lock(this)
                                this.stop(true);
                        });
                }
            }
        }

        private void register_FadeChanged(object sender, SceneFadeArgs e)
        {
            // Read once into a local; the field is cleared under releaseLock elsewhere and this
            // handler does not take that lock.
            MixerFadeDecorator fadeable = releaseFadeable;
            if (fadeable != null)
            {
                long time = fadeable.FadeTime;
                // Remaining time is the fade time divided by FadeFactor and scaled by the part
                // still to go. Example: fade time 2000 at factor 2 gives 1000 at 0 percent and 0
                // at 100 percent.
                time = (long)(time / FadeFactor * (1 - (e.Percent / 100)));
                // A release message carries Int32.MinValue as scene index, the same time as fade
                // and duration, and zero delay.
                FadeChangedMessage msg = new FadeChangedMessage(e.Percent, time, 0, time, ID, Int32.MinValue);
                msg.Type = EFadeType.RELEASE;
                this.OnFadeChanged(msg);
            }
        }
        #endregion //ReleaseScene stuff

        private void SceneTrigger_SceneTriggered(object sender, TriggerEventArgs args)
        {
            // Trigger events are handled while playing, and for GOTO, GONEXT and GOBACK in any
            // state; other events are cached while paused and dropped while stopped.
            if (State == ESceneListState.PLAYING || args.Reason == ETriggerReason.GOTO || args.Reason == ETriggerReason.GONEXT || args.Reason == ETriggerReason.GOBACK)
            {
                int oldIndex = Index;
                int newIndex = args.SceneIndex;
                log.Debug("Trigger Event. Index: {0}, Last: {1}, TriggerOffset: {2}, Options: {3}", args.SceneIndex, oldIndex, args.TriggerOffset, args.Options);
                log.Debug("Current Timestamp Delta {0}", SceneListTimestamp.Timestamp100NanosecondsDelta);
                // A null scene here, such as for an index outside the list, ends in a log message
                // only.
                IScene newScene = this[newIndex];
                if(newScene != null) {
                    long useOffset;
                    // Relative offsets add the previous scene's start offset to the trigger offset
                    // when the scene changes, plus its duration times 10000 with PLUS_FADETIME.
                    // Example: trigger offset 500, previous start 1000, duration 3 give 1500, or
                    // 31500 with PLUS_FADETIME. Absolute offsets use the clock's current delta.
                    if ((args.Options & TriggerEventArgs.EOffsetOptions.ABSOLUTE) == 0) {
                        useOffset = args.TriggerOffset;
                        if (oldIndex != newIndex)
                        {
                            IScene oldScene = this[oldIndex];
                            if (oldScene != null)
                            {
                                useOffset += oldScene.SceneStartOffset;
                                if ((args.Options & TriggerEventArgs.EOffsetOptions.PLUS_FADETIME) == TriggerEventArgs.EOffsetOptions.PLUS_FADETIME)
                                    useOffset += oldScene.SceneDuration * 10000;
                            }
                        }
                    }
                    else
                    {
                        long deltaNow = SceneListTimestamp.Timestamp100NanosecondsDelta;
                        useOffset = deltaNow;
                    }

                    log.Debug("After Trigger Event. Index: {0}, Last: {1}, Offset: {2}", args.SceneIndex, oldIndex, useOffset);
                    // args.SceneIndex is passed, and playScene may still move it forward past
                    // disabled scenes.
                    playScene(args.SceneIndex, oldIndex, useOffset, args.Reason);
                } else {
                     log.Debug("Ignoring Trigger Event because of invalid Jump.");
                }
            }
            else
                if(State == ESceneListState.PAUSED)
                    cachedArgs = args;
        }

        private void Stack_ProcessStart(object sender, SceneFadeArgs args)
        {
            log.Debug("StackProcessStarted: SceneIndex: {0}, Index: {1}, NextIndex: {2}, Offset: {3}", args.SceneIndex, Index, NextIndex, args.ItemOffset);
            if (State != ESceneListState.STOPPED)
            {
                // Once the stack starts processing, the next scene's trigger gets SCENE_FADING
                // with this item's offset and duration; nothing is sent when stopped.
                informTrigger(args.SceneIndex, NextIndex, ETriggerReason.SCENE_FADING, args.ItemOffset, args.ItemDuration);               
            }
        }

        private void Stack_ProcessStop(object sender, SceneFadeArgs args)
        {
            log.Debug("SceneStoppedEvent: {0}", args.SceneIndex);
        }

        private void Stack_FadeChanged(object sender, SceneFadeArgs args)
        {
            // Autoprepare progress is not reported. Remaining fade, delay and duration are divided
            // by FadeFactor, a missing value counting as 0, so 3000 left at factor 1.5 is sent as
            // 2000. During a release all three are null; release progress comes from
            // register_FadeChanged.
            if(args.Type != EFadeType.AUTOPREPARE) { //Ignore Autoprepare
                double percent = args.Percent;
                long? fadeTime = releaseFadeable == null ? (long) ((args.FadeTimeLeft ?? 0) / FadeFactor) : default(long?);
                long? delayTime = releaseFadeable == null ? (long) ((args.DelayTimeLeft ?? 0) / FadeFactor) : default(long?);
                long? durationTime = releaseFadeable == null ? (long) ((args.DurationTimeLeft ?? 0) / FadeFactor) : default(long?);

                FadeChangedMessage msg = new FadeChangedMessage(percent, fadeTime, delayTime, durationTime, ID, args.SceneIndex);
                msg.Type = args.Type;
                OnFadeChanged(msg);
            }
        }

        private void Stack_FadeAborted(object sender, SceneFadeArgs args)
        {
            // An aborted fade is reported with an empty text for the scene index and the type
            // given by the stack.
            var msg = new FadeChangedMessage("", ID, args.SceneIndex);
            msg.Type = args.Type;
            OnFadeChanged(msg);
        }

        private void Stack_FadeStarted(object sender, SceneFadeArgs args)
        {
            // Only the fade-in of the current scene arms the next trigger; other fades on the
            // stack do not.
            if (Index == args.SceneIndex && args.Type == EFadeType.FADE_IN)
            {
                log.Debug("SceneFadeStartedEvent: SceneIndex: {0}, Index: {1}, NextIndex: {2}, Offset: {3}", args.SceneIndex, Index, NextIndex, args.ItemOffset);
                if (State != ESceneListState.STOPPED)
                {
                    informTrigger(args.SceneIndex, NextIndex, ETriggerReason.SCENE_FADING, args.ItemOffset, args.ItemDuration);
                }
            }
        }

        private void Stack_FadeFinished(object sender, SceneFadeArgs args)
        {
            // The fade-in of the current scene completing ends that scene;
            // processSceneFinishedActions decides what follows.
            if (Index == args.SceneIndex && args.Type == EFadeType.FADE_IN)
            {
                log.Debug("SceneFadeCompleteEvent: SceneIndex: {0}, Index: {1}, NextIndex: {2}, Offset: {3}", args.SceneIndex, Index, NextIndex, args.ItemOffset);
                IScene scene = this[args.SceneIndex];
                
                processSceneFinishedActions(scene, args.ItemOffset, args.ItemDuration);
            }
        }

        private void processSceneFinishedActions(IScene s, long? prevSceneOffset, long? prevSceneDuration) {
            // A list paused during the fade keeps its clock stopped.
            if(State == ESceneListState.PAUSED)
                this.SceneListTimestamp.Stopped = true;
            // The end is the highest enabled index, so disabled scenes at the tail do not delay
            // the end handling.
            int maxIndex = Scenes.Where(c => c.GUISceneEnabled).Max(c => c.SceneIndex);
            if (s.SceneIndex == maxIndex)
            { //very last scene ('head of list')
                // At the end of a NORMAL list, AUTO_RELEASE calls stop() on a pool thread that
                // waits for the instance lock, and RELEASE_AT_CYCLE_END leaves the stop to the
                // next go. INFINITE, BOUNCE and BYRANDOM arm the next scene's trigger as for any
                // other scene, so the list keeps cycling.
                switch (PlayMode)
                {
                    case ESceneListPlayMode.NORMAL:
                        log.Debug("SceneList reached End. Preparing Release. ReleaseMode: {0}", ReleaseMode.ToString());
                        switch (ReleaseMode)
                        {
                            case ESceneListReleaseMode.AUTO_RELEASE:

                                ThreadPool.QueueUserWorkItem(o =>
                                {
                                    lock (this)
                                        stop();
                                });

                                break;
                            case ESceneListReleaseMode.RELEASE_AT_CYCLE_END:
                                this._stopRequested = true;
                                break;
                        }
                        break;
                    case ESceneListPlayMode.INFINITE:
                    case ESceneListPlayMode.BOUNCE:
                        log.Debug("SceneList reached End. Preparing Scenes again.");
                        informTrigger(s.SceneIndex, NextIndex, ETriggerReason.SCENE_PLAYING, prevSceneOffset, prevSceneDuration);
                        break;
                    case ESceneListPlayMode.BYRANDOM:
                        informTrigger(s.SceneIndex, NextIndex, ETriggerReason.SCENE_PLAYING, prevSceneOffset, prevSceneDuration);
                        break;
                }
            }
            else {
                // Before the end, the next scene's trigger is told that this one is playing.
                informTrigger(s.SceneIndex, NextIndex, ETriggerReason.SCENE_PLAYING, prevSceneOffset, prevSceneDuration);
            }
        }

        /// <summary>
        /// Informs Trigger about next or fading scenes
        /// </summary>
        /// <param name="oldIndex">Index of the scene currently running</param>
        /// <param name="newIndex">Index of the scene that runs after</param>
        /// <param name="reason">Reason for Informing Trigger</param>
        private void informTrigger(int oldIndex, int newIndex, ETriggerReason reason, long? prevSceneOffset, long? prevSceneDuration)
        {
            // Hands the trigger of the scene at newIndex the reason and the previous scene's
            // offset and duration. Nothing is sent when there is no next scene, when the current
            // scene or either trigger is missing, or when the current scene was last triggered by
            // GOTO or GOBACK; GONEXT does not block it.
            if (newIndex == -1) return;

            IScene oldScene = this[oldIndex];
            if (oldScene != null && oldScene.Trigger != null) {

                ETriggerReason lOtr = oldScene.Trigger.getLastReason(oldScene);
                if (lOtr != ETriggerReason.GOTO && lOtr != ETriggerReason.GOBACK)
                {
                    IScene nextScene = this[newIndex];
                    if (nextScene != null && nextScene.Trigger != null) {
                        log.Debug("Informing Trigger of Scene {0}: SCENE_FADING", NextIndex);
                        nextScene.Trigger.triggerScene(nextScene, reason, prevSceneOffset, prevSceneDuration);
                    }
                    else
                        log.Debug("Could not inform Trigger of Scene: {0}, oldIndex: {1}, reason: {2}!, NextScene or Trigger equals null", newIndex, oldIndex, reason.ToString());
                }
            } else
                log.Debug("Could not inform Trigger of Scene: {0}, oldIndex: {1}, reason: {2}! CurrentScene or Trigger equals null!", newIndex, oldIndex, reason.ToString());
        }

        private void Scene_SceneWaiting(object sender, WaitEventArgs args)
        {
            // Waiting is only reported while not stopped. A timed wait sends the time left,
            // divided by FadeFactor unless absolute, and the percent, so 4000 at factor 2 is sent
            // as 2000. A wait without time sends its text.
            if (State != ESceneListState.STOPPED)
            {
                IScene scene = this[args.SceneIndex];
                if (scene != null)
                {
                    if (args.MsToWait != null)
                    {
                        long s = args.MsToWait.Value;
                        double p = args.PercentToWait.Value;
                        if (!args.Absolute)
                            s = (long) (s / FadeFactor);
                        var msg = new FadeChangedMessage(s, p, ID, args.SceneIndex);
                        msg.Type = EFadeType.WAITING;
                        OnFadeChanged(msg);
                        
                    }
                    else
                    {
                        var msg = new FadeChangedMessage(args.WaitText, ID, args.SceneIndex);
                        msg.Type = EFadeType.WAITING;
                        OnFadeChanged(msg);
                    }
                }
            }
        }

        private void Scene_SceneChanged(object sender, EventArgs args)
        {
            IScene scene = sender as IScene;
            if (scene == null) return;
            // A changed scene is rendered onto the stack again only when it already has an entry
            // there, or the list is running and the scene is at or before the current index; later
            // scenes get their values when played forward.
            if (_stack.IsIndexExisting(scene.SceneIndex) ||
                (State != ESceneListState.STOPPED && scene.SceneIndex <= Index))
            {
                // An enabled scene's values are taken at the scene's own current output timestamp;
                // a disabled scene's entry is removed.
                if (scene.GUISceneEnabled)
                {
                    HALTimestamp tmpTS = scene.CurrentOutputValueTimestamp;
                    _stack.setOutputValues(scene.SceneIndex, scene.GetOutputValues(ref tmpTS), null);
                    _stack.setAutoprepareEnabled(scene.SceneIndex, scene.GUIAutoprepareEnabled);
                }
                else
                    _stack.removeOutputValues(scene.SceneIndex, false, null);
            }
        }

        private void Scene_SceneBypassed(object sender, SceneBypassedEventArgs args)
        {
            // Relays a scene's bypass as a message carrying this list's ID.
            OnSceneBypassed(new SceneBypassedMessage(this.ID, args.SceneID, args.SceneIndex, args.BypassedType));
        }

        private void Scene_ScenePlayed(object sender, EventArgs e)
        {
            IScene scene = sender as IScene;
            // Only the current scene counts; its start offset is passed with no duration, so
            // end-of-scene handling can come from this event as well as from Stack_FadeFinished.
            if (scene != null && scene.SceneIndex == Index)
            {
                log.Debug("ScenePlayedEvent: SceneIndex: {0}, Index: {1}, NextIndex: {2}, Offset: {3}", scene.SceneIndex, Index, NextIndex, scene.SceneStartOffset);
                processSceneFinishedActions(scene, scene.SceneStartOffset, null);
            }
        }
        #endregion

        #region Events
        /// <summary>
        /// Message events raised by the On helpers below; DisposeHook clears most of them.
        /// </summary>
        public event LumosMessageEvent ScenelistStart;
        public event LumosMessageEvent ScenelistStop;
        public event LumosMessageEvent ScenelistChanged;
        public event LumosMessageEvent SceneChanged;

        public event LumosMessageEvent SceneBypassed;
        public event LumosMessageEvent FadeChanged;

        //Notifications
        protected void OnScenelistStart(SceneListStartMessage message)
        {
            if (null != ScenelistStart)
                ScenelistStart(message);
        }

        protected void OnScenelistStop(SceneListStopMessage message)
        {
            if (null != ScenelistStop)
                ScenelistStop(message);
        }

        protected void OnScenelistChanged(ScenelistChangedMessage message)
        {
            // Structural changes recompute start times before listeners are called, so they see
            // current SceneStartTime values.
            switch (message.Type)
            {
                case ScenelistChangedMessage.EChangeType.DELETION:
                case ScenelistChangedMessage.EChangeType.INSERTION:
                case ScenelistChangedMessage.EChangeType.MOVING:
                    calculateSceneStartTimes();
                    break;
            }
            if (null != ScenelistChanged) ScenelistChanged(message);
        }

        protected void OnSceneChanged(SceneChangedMessage message)
        {
            if (null != SceneChanged) SceneChanged(message);
        }

        protected void OnSceneBypassed(SceneBypassedMessage message)
        {
            if (null != SceneBypassed) SceneBypassed(message);
        }

        protected void OnFadeChanged(FadeChangedMessage message) {
            if (null != FadeChanged) FadeChanged(message);
        }
        #endregion
        
        #region Register Creation

        /// <summary>
        /// Guards PlayRegister creation, disposal and playScene.
        /// </summary>
        private readonly object playRegisterLocker = new object();

        private void createNewRegister()
        {
            lock (playRegisterLocker) { 
                // Created once per run: named after the list, sharing its timestamp, with
                // intensity read through a callback, priority and mixer mode from the
                // configuration, and the stack pushed as the value it processes. An existing
                // register only gets a fresh timestamp.
                if (PlayRegister == null)
                {
                    PlayRegister = SYMEFENMixer.getInstance().getRegister(Name, this);
                    PlayRegister.SceneListTimestamp = SceneListTimestamp;
                    PlayRegister.UseIntensity = true;
                    PlayRegister.Priority = Priority;
                    PlayRegister.MixerMode = MixerMode;
                    PlayRegister.AddIntensityCallback(ID, () => Intensity);
                    PlayRegister.pushProcessableValue(_stack);
                }
                else {
                    PlayRegister.Timestamp = SYMEFENMixer.getNewRegisterTimestamp(PlayRegister);
                }
            }
        }

        private void disposeRegister()
        {
            lock (playRegisterLocker)
            {
                // After disposal PlayRegister is null, so later playScene and playReleaseScene
                // calls return early.
                if (PlayRegister != null)
                {
                    PlayRegister.Dispose();
                    PlayRegister = null;
                }
            }
            // With RESET_ON_STOP the indices are rewound here, outside the register lock, on each
            // immediate stop.
            if ((Options & ESceneListOptions.RESET_ON_STOP) == ESceneListOptions.RESET_ON_STOP)
                setIndexToStart();
        }
        #endregion


        /// <summary>
        /// Resolves a path below this list: no parts left gives the list, "Scene" alone gives
        /// GUIScenes, and "Scene" followed by an ID hands the rest to that scene. Example: parts
        /// {"Scene", "x"} at pointer 0 ask scene x with pointer 2. Anything else gives null.
        /// </summary>
        public virtual object lookupSceneList(string[] parts, int pointer)
        {
            if (parts.Length == pointer)
                return this;
            if (parts[pointer].EqualsIgnoreCase("Scene",true)) {
                if (parts.Length == pointer + 1)
                    return GUIScenes;

                IScene scene = this[parts[pointer + 1]];
                if (scene != null)
                    return scene.lookupScene(parts, pointer + 2);
            }
            return null;
        }

        #region ILumosSaveable

        void ILumosSaveable.loadFromManagedTree(ManagedTreeItem item, LumosIOContext context)
        {
            // Name is required; loading throws when it is missing.
            if(!item.hasValue<string>("Name"))
                throw ItemLoadException.UnableToLoad("Name", "SceneList");
            Name = item.getValue<string>("Name");

            // A missing number takes the smallest number from 1 upward not in the used set; with
            // 1, 2 and 4 in use it becomes 3. The Number setter still validates it.
            if(!item.hasValue<uint>("Number")) {
                //Guess Number
                uint guessedNumber = 1;
                HashSet<uint> usedNumbers = ((SceneListManager) SceneListManager.getInstance()).UsedSceneListNumbers();
                while (usedNumbers.Contains(guessedNumber))
                    guessedNumber++;

                Number = guessedNumber;
            } else
                Number = item.getValue<uint>("Number");

            if (item.hasValue<double>("Intensity"))
                 Intensity = item.getValue<double>("Intensity");

            if(item.hasValue<double>("FadeFactor"))
                FadeFactor = item.getValue<double>("FadeFactor");
            if(item.hasValue<double>("SpeedFactor"))
                SpeedFactor = item.getValue<double>("SpeedFactor");

            IOError mergedErrors = null;
            context.PushContext(this);
            // Scenes are created from their stored type and ID, loaded and appended without
            // defaults. A scene whose load throws ItemLoadException is not added; errors other
            // than INFORMATION are gathered into one merged IOError that is pushed to the context
            // at the end of loading.
            foreach (ManagedTreeItem sceneItem in item.GetChildren("Scene"))
            {
                // A scene item without ID aborts the whole load with an exception.
                if(!sceneItem.hasValue<string>("ID"))
                    throw ItemLoadException.UnableToLoadIn("ID", "Scene", "SceneList");
                string sceneType = sceneItem.hasValue<string>("SceneType") ? sceneItem.getValue<string>("SceneType") : null;
                IScene scene = SceneFactory.CreateSceneByType(sceneType, sceneItem.getValue<string>("ID"));
                try
                {
                    scene.loadFromManagedTree(sceneItem, context);
                    this.addScene(scene, false);
                }
                catch (ItemLoadException e)
                {
                    if (e.ErrorType != EErrorType.INFORMATION) //Ignore Exceptions that does not indicate an error
                    {
                        if (mergedErrors == null)
                        {
                            mergedErrors = new IOError(EErrorType.ERROR, Translatable._("Error loading complete Scenelist {0}. There could be a loss of information!", Name), Name, e);
                        }
                        mergedErrors.PushIOError(new IOError(EErrorType.ERROR, e.ErrorMessage, scene.Name, e));
                    }
                }
            }
            context.PopContext();

            // Triggers are read after all scenes so their SceneID resolves; an ID with no matching
            // scene is skipped.
            foreach (ManagedTreeItem triggerItem in item.GetChildren("Trigger"))
            {
                if (!triggerItem.hasValue<string>("SceneID"))
                    throw ItemLoadException.UnableToLoadIn("SceneID", "SceneTrigger", "SceneList");
                if (!triggerItem.hasValue<string>("TriggerValue"))
                    throw ItemLoadException.UnableToLoadIn("TriggerValue", "SceneTrigger", "SceneList");
                // For ProjectFileVersion 1, TriggerValue holds trigger name and value in one
                // string: the first space-separated word becomes Trigger and the rest
                // TriggerValue, so "A B C" gives "A" and "B C". A value without a space is left as
                // it is.
                if(context.ProjectFileVersion == 1) {
                    string triggerValue = triggerItem.getValue<string>("TriggerValue");
                    if(triggerValue.Contains(" ")) {
                        List<string> split = new List<string>(triggerValue.Split(' '));
                        triggerItem.setValue<string>("Trigger", split[0]);
                        split.RemoveAt(0);
                        triggerItem.setValue<string>("TriggerValue", split.Implode(" "));
                    }
                }
                if(!triggerItem.hasValue<string>("Trigger"))
                    throw ItemLoadException.UnableToLoadIn("Trigger", "SceneTrigger", "SceneList");


                IScene scene = this[triggerItem.getValue<string>("SceneID")];
                if (scene != null)
                    setSceneTrigger(scene, triggerItem.getValue<string>("Trigger"), triggerItem.getValue<string>("TriggerValue"));
            }

            // Last-used values are cleared first, so keys absent from the tree leave them null and
            // new scenes fall back to the configured defaults.
            _lastTrigger = null;
            _lastName = null;
            _lastFadeTime = null;
            _lastFadeDownTime = null;
            _lastDelayTime = null;
            _lastDelayDownTime = null;
            _lastActive = null;
            _lastAutoprepare = null; 
            _lastTakeFades = null;
            _lastComment = null;

            if (item.hasValue<TriggerValue?>("LastTrigger")) _lastTrigger = item.getValue<TriggerValue?>("LastTrigger");
            if (item.hasValue<string>("LastName")) _lastName = item.getValue<string>("LastName");
            if (item.hasValue<IFannedValue>("LastFadeTime")) _lastFadeTime = item.getValue<IFannedValue>("LastFadeTime");
            if (item.hasValue<IFannedValue>("LastFadeDownTime")) _lastFadeDownTime = item.getValue<IFannedValue>("LastFadeDownTime");
            if (item.hasValue<IFannedValue>("LastDelayTime")) _lastDelayTime = item.getValue<IFannedValue>("LastDelayTime");
            if (item.hasValue<IFannedValue>("LastDelayDownTime")) _lastDelayDownTime = item.getValue<IFannedValue>("LastDelayDownTime");
            if (item.hasValue<bool?>("LastActive")) _lastActive = item.getValue<bool?>("LastActive");
            if (item.hasValue<bool?>("LastAutoprepare")) _lastAutoprepare = item.getValue<bool?>("LastAutoprepare");
            if (item.hasValue<bool?>("LastTakeFades")) _lastTakeFades = item.getValue<bool?>("LastTakeFades");
            if (item.hasValue<string>("LastComment")) _lastComment = item.getValue<string>("LastComment");

            // The configuration is read from the same item after the scenes, and the indices are
            // then rewound to the first enabled scene.
            _config.loadFromManagedTree(item, context);
            setIndexToStart();
            if (context.ResetDirty)
                Dirty = false;

            if (mergedErrors != null)
                context.PushIOError(mergedErrors);
        }

        void ILumosSaveable.saveToManagedTree(ManagedTreeItem item, LumosIOContext context)
        {            
            // Writes the list's own values and the last-used values, then for each scene in order
            // a Scene child followed, when it has a trigger, by a Trigger child with SceneID,
            // trigger name and value stored separately, and finally the configuration.
            item.setValue<string>("Name", Name);
            item.setValue<string>("ID", ID);
            item.setValue<uint>("Number", Number);
            item.setValue<double>("Intensity", Intensity);
            item.setValue<double>("FadeFactor", FadeFactor);
            item.setValue<double>("SpeedFactor", SpeedFactor);

            item.setValue<TriggerValue?>("LastTrigger", _lastTrigger);
            item.setValue<string>("LastName", _lastName);
            item.setValue<IFannedValue>("LastFadeTime", _lastFadeTime);
            item.setValue<IFannedValue>("LastFadeDownTime", _lastFadeDownTime);
            item.setValue<IFannedValue>("LastDelayTime", _lastDelayTime);
            item.setValue<IFannedValue>("LastDelayDownTime", _lastDelayDownTime);
            item.setValue<bool?>("LastActive", _lastActive);
            item.setValue<bool?>("LastAutoprepare", _lastAutoprepare);
            item.setValue<bool?>("LastTakeFades", _lastTakeFades);
            item.setValue<string>("LastComment", _lastComment);

            foreach (IScene scene in Scenes)
            {
                ManagedTreeItem sceneItem = new ManagedTreeItem("Scene");
                string sceneType = SceneFactory.GetTypeByScene(scene);
                // The type is written only when the factory knows one; loading passes null to the
                // factory when it is missing.
                if (sceneType != null)
                    sceneItem.setValue<string>("SceneType", sceneType);

                scene.saveToManagedTree(sceneItem, context);
                item.AddChild(sceneItem);
                if (scene.Trigger != null)
                {
                    ManagedTreeItem triggerItem = new ManagedTreeItem("Trigger");
                    triggerItem.setValue<string>("SceneID", scene.ID);
                    TriggerValue sceneTrigger = scene.Trigger.getTriggerValues(scene);
                    triggerItem.setValue<string>("Trigger", sceneTrigger.Trigger);
                    triggerItem.setValue<string>("TriggerValue", sceneTrigger.Value);
                    item.AddChild(triggerItem);
                }
            }
            _config.saveToManagedTree(item, context);
            if (context.ResetDirty)
                Dirty = false;
        }

        private bool prepareIndexForPlay()
        {
            // Rewinds Index to -1 and picks the first usable scene as NextIndex via
            // getNextIndex(-1); returns false when none exists and NextIndex is FINISHED.
            setIndex(-1, ESceneListIndexState.INCALCULABLE);
            int newNextIndex = getNextIndex(-1);
            setNextIndex(newNextIndex, newNextIndex >= 0 ? ESceneListIndexState.VALID : ESceneListIndexState.FINISHED);

            return (_nextIndexState != ESceneListIndexState.FINISHED);
        }

        private void setNewIndex(int index)
        {
            // Any index below the count, including -1, becomes the current index with the next one
            // computed from it; a missing next sets FINISHED. An index at or past the count clears
            // both. In NORMAL mode with three enabled scenes, 2 gives NextIndex -1 and FINISHED,
            // and 0 gives 1.
            if (index < scenes.Count)
            {
                setIndex(index, ESceneListIndexState.VALID);
                int nextIndex = this.getNextIndex(index);
                if (nextIndex >= 0)
                {
                    setNextIndex(nextIndex, ESceneListIndexState.VALID);
                }
                else
                {
                    setNextIndex(-1, ESceneListIndexState.FINISHED);
                }
            }
            else
            {
                setIndex(-1, ESceneListIndexState.FINISHED);
                setNextIndex(-1, ESceneListIndexState.FINISHED);
            }
            log.Debug("Current Index of {2} set to: {0}, NextIndex set to: {1}", index, NextIndex, Name);
        }

        private bool validNextIndex()
        {
            int s = _nextIndex;
            // A VALID next index pointing at an enabled scene is usable and FINISHED is not. In
            // any other case a successor of the stored index is searched, which can flip the
            // BOUNCE flag or draw a random number.
            if (_nextIndexState == ESceneListIndexState.VALID && this[s] != null && ((IGUIScene) this[s]).GUISceneEnabled)
                return true;
            else if (_nextIndexState == ESceneListIndexState.FINISHED)
                return false;
            else
            {
                s = getNextIndex(s);
                return s >= 0;
            }
        }

        protected int getPreviousIndex(int index)
        {
            lock (scenes)
            {
                return this.getPossibleIndex(index, true);
            }
        }

        /// <summary>
        /// Standard Implementation for determining the next or previous index. (Playmode handling)
        /// Works stateless.
        /// </summary>
        /// <param name="index">Current Index</param>
        protected int getNextIndex(int index)
        {
            lock (scenes)
            {
                return this.getPossibleIndex(index, false);
            }
        }

        /// <summary>
        /// Steps once in the play mode's direction, then keeps stepping while the hit is missing or
        /// disabled. The starting index is stepped over, a hit outside the list ends with -1, and
        /// revisiting an index also returns -1, so wrapping modes cannot loop. Example INFINITE,
        /// three scenes, only 1 enabled, from 1: 2, 0, then 1 is skipped to 2, then 0 again, giving
        /// -1.
        /// </summary>
        protected int getPossibleIndex(int index, bool invert)
        {
            int retVal = getPossibleIndexInternal(index, invert);
            IScene tempScene;
            HashSet<int> usedIndices = new HashSet<int>();
            while (retVal != -1 && (
                 (tempScene = this[retVal]) == null || !tempScene.GUISceneEnabled))
            {
                retVal = getPossibleIndexInternal(retVal, invert);
                if (index == retVal)
                    retVal = getPossibleIndexInternal(retVal, invert);
                if (retVal < 0 || retVal >= scenes.Count)
                    retVal = -1;
                if (!usedIndices.Add(retVal))
                    return -1;
            }
            return retVal;
        }

        /// <summary>
        /// Single step per play mode, without checks; NORMAL and any mode not handled below add or
        /// subtract one and may leave the list range.
        /// </summary>
        protected int getPossibleIndexInternal(int index, bool invert)
        {
            switch (PlayMode)
            {
                // BOUNCE walks up and down: forward from -1 with three scenes gives 0, 1, 2, 1, 0,
                // 1, 2, the flag turning at each end. Every inverted path returns inside this
                // block; inverting from -1 returns 1.
                case ESceneListPlayMode.BOUNCE:
                    if (invert)
                        if (bounceFlag)
                            if (index < scenes.Count - 1)
                                return index + 1;
                            else
                            {
                                bounceFlag = false;
                                return index - 1;
                            }
                        else
                            if (index > 0)
                                return index - 1;
                            else
                                if (index == -1)
                                {
                                    bounceFlag = true;
                                    return 1;
                                }
                                else
                                {
                                    bounceFlag = true;
                                    return index + 1;
                                }
                    if (bounceFlag)
                        if (index > 0)
                            return index - 1;
                        else
                        {
                            bounceFlag = false;
                            return index + 1;
                        }
                    else
                        if (index < scenes.Count - 1)
                            return index + 1;
                        else
                        {
                            bounceFlag = true;
                            return index - 1;
                        }
                // INFINITE wraps: with three scenes the step after 2 is 0, and the step before 0,
                // or before -1, is 2.
                case ESceneListPlayMode.INFINITE: //Cycle
                    if (invert)
                    {
                        if (index > 0)
                            return index - 1;
                        return scenes.Count - 1;
                    }
                    if (index < scenes.Count - 1)
                        return index + 1;
                    return 0;
                // BYRANDOM ignores direction and the index argument: it picks at random among
                // enabled scenes other than the current Index, or returns -1 when none remains.
                // Example: enabled 0, 2 and 3 with Index 2 leave 0 and 3.
                case ESceneListPlayMode.BYRANDOM:
                    List<int> nextIndizes = new List<int>();
                    lock (scenes)
                    {
                        for (int i = 0; i < scenes.Count; i++)
                        {
                            IScene scene = scenes[i];
                            if (scene != null && scene.GUISceneEnabled)
                                nextIndizes.Add(i);
                        }
                    }
                    nextIndizes.Remove(Index);
                    if (nextIndizes.Count == 0)
                        return -1;
                    int nextIndex = GetRandomNumber(nextIndizes.Count);
                    return nextIndizes[nextIndex];
            }
            if (invert)
                return index - 1;
            return index + 1;
        }
        #endregion //Actions

        #region IValueSource

        string IValueSource.SourceID
        {
            // Source ID built from the name, not the ID, unlike ProducerID and FQN.
            get { return "SceneList-" + Name; }
        }

        bool IMixerUser.IsSystemUser
        {
            get { return false; }
        }

        bool IValueSource.Active
        {
            // Active exactly while a register exists, from start until an immediate stop.
            get { return PlayRegister != null; }
        }

        #endregion //IValueSource

        #region Wait Indexing

        private int GoBackTimeInternal
        {
            // First fanned value of the configured time, converted to int for the goto and goback
            // timings in playScene.
            get { return Convert.ToInt32(_config.GoBackTime.getFannedValues(1)[0]); }
        }

        private int GoToTimeInternal
        {
            get { return Convert.ToInt32(_config.GoToTime.getFannedValues(1)[0]); }
        }

        private int ReleaseTimeInternal
        {
            get { return Convert.ToInt32(_config.ReleaseTime.getFannedValues(1)[0]); }
        }
        #endregion //Wait Indexing

        #region Disposable
        protected override void DisposeHook(bool disposing)
        {
            // Each step runs in its own try, so a failed stop still lets the list unregister and
            // release the stack. Afterwards event listeners are cleared, each scene is disposed,
            // the list emptied, and the base hook runs last.
            try
            {
                stop(true);
            }
            catch (Exception e)
            {
                log.Error("Error when stopping while Disposing CueList {1}, ID: {0}.", e, this.ID, this.Name);
            }
            try
            {
                unregisterList();
            }
            catch (Exception e)
            {
                log.Error("Error when unregistering while Disposing CueList {1}, ID: {0}.", e, this.ID, this.Name);
            }

            if (this._stack != null)
            {
                this._stack.ProcessStart -= Stack_ProcessStart;
                this._stack.ProcessStop -= Stack_ProcessStop;
                this._stack.FadeStarted -= Stack_FadeStarted;
                this._stack.FadeChanged -= Stack_FadeChanged;
                this._stack.FadeAborted -= Stack_FadeAborted;
                this._stack.FadeFinished -= Stack_FadeFinished;
                this._stack.Dispose();
            }

            this.ScenelistStop = null;
            this.ScenelistStart = null;
            this.ScenelistChanged = null;
            this.SceneChanged = null;
            this.FadeChanged = null;
            Scenes.ForEach(c => c.Dispose());
            lock (scenes)
            {
                scenes.Clear();
            }
            base.DisposeHook(disposing);
        }
        #endregion //Disposable

        #region ISceneListConfiguration

        /// <summary>
        /// The configuration properties below read and write _config directly; any PropertyChanged
        /// it raises comes back through _config_PropertyChanged.
        /// </summary>
        public ESceneListReleaseMode ReleaseMode
        {
            get { return _config.ReleaseMode; }
            set
            {
                _config.ReleaseMode = value;
            }
        }

        public ESceneListPlayMode PlayMode
        {
            get { return _config.PlayMode; }
            set
            {
                _config.PlayMode = value;
            }
        }

        public ESceneListOptions Options
        {
            get { return _config.Options; }
            set
            {
                _config.Options = value;
            }
        }

        public EGoNextBehavior GoNextBehavior
        {
            get { return _config.GoNextBehavior; }
            set
            {
                _config.GoNextBehavior = value;
            }
        }

        public ESceneListColumnsVisible ColumnsVisible
        {
            get {
                return _config.ColumnsVisible;
            }
            set {
                _config.ColumnsVisible = value;
            }
        }

        public NumericFannedValue GUIGoBackTime
        {
            get { return _config.GUIGoBackTime; }
            set
            {
                _config.GUIGoBackTime = value;
            }
        }

        public NumericFannedValue GUIGoToTime
        {
            get { return _config.GUIGoToTime; }
            set
            {
                _config.GUIGoToTime = value;
            }
        }

        public NumericFannedValue GUIReleaseTime
        {
            get { return _config.GUIReleaseTime; }
            set
            {
                _config.GUIReleaseTime = value;
            }
        }

        public sbyte Priority
        {
            get { return _config.Priority; }
            set
            {
                _config.Priority = value;
            }
        }

        public ISceneListConfiguration CloneConfiguration()
        {
            // Returns the configuration's Clone result cast to the interface.
            return (ISceneListConfiguration)_config.Clone();
        }

        public IFannedValue GoBackTime
        {
            get { return _config.GoBackTime; }
            set
            {
                _config.GoBackTime = value;
            }

        }

        public IFannedValue GoToTime
        {
            get { return _config.GoToTime; }
            set
            {
                _config.GoToTime = value;
            }
        }

        public IFannedValue ReleaseTime
        {
            get { return _config.ReleaseTime; }
            set
            {
                _config.ReleaseTime = value;
            }
        }


        public string BeatSource
        {
            get { return _config.BeatSource; }
            set
            {
                _config.BeatSource = value;
            }
        }

        /// <summary>
        /// Read-only default values and their sources, used by setSceneDefaultValues.
        /// </summary>
        public ESceneListDefaultSource DefaultTriggerSource
        {
            get { return _config.DefaultTriggerSource; }
        }

        public TriggerValue DefaultTrigger
        {
            get { return _config.DefaultTrigger; }
        }

        public ESceneListDefaultSource DefaultNameSource
        {
            get { return _config.DefaultNameSource; }
        }

        public string DefaultName
        {
            get { return _config.DefaultName; }
        }

        public ESceneListDefaultSource DefaultFadeTimeSource
        {
            get { return _config.DefaultFadeTimeSource; }
        }
        
        public IFannedValue DefaultFadeTime
        {
            get { return _config.DefaultFadeTime; }
        }

        public ESceneListDefaultSource DefaultFadeDownTimeSource
        {
            get { return _config.DefaultFadeDownTimeSource; }
        }

        public IFannedValue DefaultFadeDownTime
        {
            get { return _config.DefaultFadeDownTime; }
        }

        public ESceneListDefaultSource DefaultDelayTimeSource
        {
            get { return _config.DefaultDelayTimeSource; }
        }

        public IFannedValue DefaultDelayTime
        {
            get { return _config.DefaultDelayTime; }
        }

        public ESceneListDefaultSource DefaultDelayDownTimeSource
        {
            get { return _config.DefaultDelayDownTimeSource; }
        }

        public IFannedValue DefaultDelayDownTime
        {
            get { return _config.DefaultDelayDownTime; }
        }

        public ESceneListDefaultSource DefaultActiveSource
        {
            get { return _config.DefaultActiveSource; }
        }

        public bool DefaultActive
        {
            get { return _config.DefaultActive; }
        }

        public ESceneListDefaultSource DefaultAutoprepareSource
        {
            get { return _config.DefaultAutoprepareSource; }
        }

        public bool DefaultAutoprepare
        {
            get { return _config.DefaultAutoprepare; }
        }

        public ESceneListDefaultSource DefaultTakeFadesSource
        {
            get { return _config.DefaultTakeFadesSource; }
        }

        public bool DefaultTakeFades
        {
            get { return _config.DefaultTakeFades; }
        }

        public ESceneListDefaultSource DefaultCommentSource
        {
            get { return _config.DefaultCommentSource; }
        }

        public string DefaultComment
        {
            get { return _config.DefaultComment; }
        }

        public ELastUsedUpdate LastUsedUpdate
        {
            // START makes playScene refresh the register timestamp on each scene played.
            get { return _config.LastUsedUpdate; }
            set
            {
                _config.LastUsedUpdate = value;
            }
        }

        public EMixerMode MixerMode
        {
            get { return _config.MixerMode; }
            set
            {
                // Also applied to a live register at once.
                _config.MixerMode = value;
                if (PlayRegister != null)
                    PlayRegister.MixerMode = value;
            }
        }

        #endregion //ISceneListConfiguration

        #region IParemterable
        /// <summary>
        /// Builds a new list on each call, with the scene-list number parameter of type uint first
        /// and the configuration's parameters after it.
        /// </summary>
        public List<SceneListParameter> Parameters { get { return _config.Parameters.Cast<SceneListParameter>().Prepend(new SceneListParameter(SceneListParameter.PARA_SCENELIST_NUMBER, SceneListParameter.PARA_SCENELIST_NUMBER, typeof(uint))).ToList(); } }

        public object getParameter(SceneListParameter parameter)
        {
            // The number parameter is matched by name, ignoring case, and served by this list; all
            // others come from the configuration.
            if (parameter.Name.EqualsIgnoreCase(SceneListParameter.PARA_SCENELIST_NUMBER, true))
                return Number;
            else
                return _config.getParameter(parameter);
        }

        public bool setParameter(SceneListParameter parameter, object value)
        {
            // The number is converted to uint and tested; a failed conversion or zero returns
            // false, and a number used elsewhere throws from testParameter. Other parameters go to
            // the configuration, and an accepted change raises a ParameterChangedEventArgs named
            // "Parameter".
            if (parameter.Name.EqualsIgnoreCase(SceneListParameter.PARA_SCENELIST_NUMBER, true))
            {
                uint? v = value.TryConvertToUInt32();
                if (v != null && testParameter(parameter, v.Value))
                {
                    Number = v.Value;
                    return true;
                }
            }
            else if (_config.setParameter(parameter, value))
            {
                OnPropertyChanged(new ParameterChangedEventArgs("Parameter", parameter, value));
                return true;
            }
            return false;
            
        }

        public bool testParameter(SceneListParameter parameter, object value)
        {
            // For the number parameter, a value that does not convert or is zero is invalid, and a
            // number held by another scene list throws ArgumentException naming that list. Other
            // parameters are tested by the configuration.
            if (parameter.Name.EqualsIgnoreCase(SceneListParameter.PARA_SCENELIST_NUMBER, true))
            {
                uint? v = value.TryConvertToUInt32();
                if (v == null || v == default(uint)) 
                    return false;
                if (!SceneListManager.getInstance().IsScenelistNumberUnique(v.Value, ID))
                {
                    IGUISceneList sl = (IGUISceneList) SceneListManager.getInstance().GetSceneListByNumber(v.Value);
                    throw new ArgumentException(parameter.Name + " is already in use by " + sl.Name + "!");
                }
                return true;
            }
            return _config.testParameter(parameter, value);
        }
        #endregion


        public override string ToString()
        {
            return "SceneList: " + Name;
        }

        #region OnChange
        protected override void OnPropertyChanged(PropertyChangedEventArgs args)
        {
            // After the base notification, reacts to this list's own changes and to configuration
            // changes forwarded by _config_PropertyChanged: Options makes the stack non-tracking
            // without TRACK_CUES and autoprepare with AUTOPREPARE, TriggerStyle goes to the
            // timestamp, and MixerMode and Priority go to a live register.
            base.OnPropertyChanged(args);

            if (args.PropertyName.Equals("Options")) {
                _stack.NonTracking = (Options & ESceneListOptions.TRACK_CUES) == 0;
                _stack.Autoprepare = (Options & ESceneListOptions.AUTOPREPARE) == ESceneListOptions.AUTOPREPARE;
            }
            if(args.PropertyName.Equals("TriggerStyle")) {
                SceneListTimestamp.TriggerStyle = _config.TriggerStyle;
            }
            if(args.PropertyName.Equals("MixerMode") && PlayRegister != null) {
              PlayRegister.MixerMode = MixerMode;
            }
            else if(args.PropertyName.Equals("Priority")) {
                if(PlayRegister != null)
                    PlayRegister.Priority = Priority;
            }
        }


        void _config_PropertyChanged(object sender, PropertyChangedEventArgs args)
        {
            OnPropertyChanged(args);
        }

        /// <summary>
        /// Virtual Method for getting Random Numbers. Designed for overriding by Testcase.
        /// </summary>
        /// <param name="maxValue"></param>
        /// <returns></returns>
        protected virtual int GetRandomNumber(int maxValue)
        {
            // Returns a value from 0 to maxValue minus one; with three candidates BYRANDOM picks
            // position 0, 1 or 2 of its list.
            return _rng.Next(maxValue);
        }

        private void Scene_FadeChanged(object sender, FannedEventArgs e)
        {
            // Records a fade value as the last one entered, for use with later new scenes.
            _lastFadeTime = e.Value;
        }

        private void Scene_DelayChanged(object sender, FannedEventArgs e)
        {
            // Records a delay value as the last one entered.
            _lastDelayTime = e.Value;
        }

        private void Scene_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            IScene scene = (IScene)sender;
            // Property names are compared in lower case, so any casing matches. Most cases only
            // record the new value as the last one entered; a trigger change also recomputes start
            // times once the scene has a number, and the autoprepare flag is also sent to the
            // stack at the scene's index.
            switch (e.PropertyName.ToLowerInvariant())
            {
                case "guitriggervalue":
                    _lastTrigger = (TriggerValue?)e.NewValue;
                    // A scene without a number yet, as inside insertScene before
                    // assignSceneNumber, skips this; the INSERTION message recomputes start times
                    // afterwards.
                    if (scene.GUINumber != null) calculateSceneStartTimes();
                    return;
                case "name":
                    // Only names of LOCAL scenes become the default name.
                    if (scene.Type == ESceneType.LOCAL)
                        _lastName = (string)e.NewValue;
                    return;
                case "guisceneenabled":
                    _lastActive = (bool?)e.NewValue;
                    return;
                case "guiautoprepareenabled":
                    _lastAutoprepare = (bool?)e.NewValue;
                    _stack.setAutoprepareEnabled(scene.SceneIndex, (bool) e.NewValue);
                    return;
                case "takefades":
                    _lastTakeFades = (bool?)e.NewValue;
                    return;
                case "guicomment":
                    _lastComment = (string)e.NewValue;
                    return;
                // Fade and delay changes are not recorded; they fall through to the start-time
                // recalculation after the switch, while unknown names return without action.
                case "guifade":
                    break;
                case "guidelay":
                    break;
                default:
                    return;
            }
            calculateSceneStartTimes();
        }
        #endregion //OnChange
    }
}
