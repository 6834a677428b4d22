/*
 * Implements one executor that binds a fader, flash, swop, stomp and four configurable buttons to
 * at most one attached scene list. Fader input lands in FaderValue, is mapped by the fader type
 * into ActualValue, and SetActualValueWithMode pushes that value into the list's intensity, fade
 * factor or speed factor, depending on the fader mode. Commands forward to the list and then raise
 * OnExecutingAction. Property setters raise PropertyChanged, which also marks the executor dirty
 * for saving. Attaching a list through the SceneList setter detaches the old one, resyncs the
 * fader from the new list and rebuilds the button action map. Removing that list in the scene list
 * manager detaches it automatically.
 */
using LumosLIB.Kernel;
using org.symefen.lumos.Kernel.Messaging;
using org.symefen.lumos.Kernel.Naming;
using org.symefen.lumos.Kernel.Resource;
using org.symefen.lumos.Kernel.Scene;
using org.symefen.lumos.Kernel.SceneList;
using org.symefen.lumos.Kernel.Project;
using org.symefen.lumos.Kernel.Settings;
using LumosLIB.Kernel.Log;
using System;
using System.Collections.Generic;
using org.symefen.lumos.Kernel.Messaging.Producer;
using System.Linq;
using org.symefen.lumos.Kernel.Messaging.Message;
using org.symefen.lumos.Kernel.Exceptions;
using org.symefen.lumos.Kernel.Executor;


namespace org.symefen.lumos.Kernel.Executor
{
    public class Executor : LumosRemoteObject, IExecutor, IGUIExecutor, IExecutorDefaultableParameter, ILookupable, IParameterable<ExecutorParameter>, IMessageProducer, ILumosSaveable, IProjectItem, IDisposable
    {
        /// <summary>
        /// Signature of the per-button actions; receives true on press and false on release.
        /// </summary>
        private delegate void ButtonDelegate(bool active);
        private static readonly ILumosLog log = LumosLogger.getInstance(typeof(Executor));

        public event EventHandler<EventArgs> SwopChanged;

        /// <summary>
        /// Fixed identity; FQN and ProducerID are built from it.
        /// </summary>
        private readonly String _id;
        private UInt32 _executorNumber = 0;

        /// <summary>
        /// Raw fader position, clamped to 0..FaderUpperBound by the FaderValue setter.
        /// </summary>
        private double _faderValue = 0;
        /// <summary>
        /// Value actually pushed to the scene list: the fader position after fader-type mapping, or
        /// FlashUpperBound while a FADE flash or swop is held.
        /// </summary>
        private double _actualValue = 0;
        
        private bool _flashActive = false;
        private bool _swopActive = false;
        private bool _stompActive = false;

        private bool _button1Active = false;
        private bool _button2Active = false;
        private bool _button3Active = false;
        private bool _button4Active = false;

        private int _sceneCount;

        /// <summary>
        /// Maps configured button key names to actions. It is replaced on every attach or detach
        /// and is empty while no list is attached.
        /// </summary>
        private Dictionary<string, ButtonDelegate> buttonDelegates = new Dictionary<string, ButtonDelegate>();
        private ISceneList _sceneList;
        private readonly ExecutorConfiguration _configuration;
        private readonly LumosMessageEvent _sceneListChanged;

        private bool _faderValueDirty = false;

        /// <summary>
        /// One lock per action, so a flash, a swop and a stomp never block each other.
        /// </summary>
        private readonly Object _flashLock = new object(), _swopLock = new object(), _stompLock = new object();

        public Executor(string id)
        {
            _id = id;

            // Kept in a field so that subscribing and unsubscribing on each list use one delegate
            // instance.
            _sceneListChanged = _sceneList_OnScenelistChanged;
            // Per-executor configuration from the settings manager; every parameter property below
            // reads and writes through it.
            _configuration = (ExecutorConfiguration)SettingsManager.getInstance().GetClonedProjectParameterable("Executor");
            // Configuration changes are forwarded as executor property changes; see
            // _configuration_PropertyChanged.
            _configuration.PropertyChanged += _configuration_PropertyChanged;

            //Config must be updated for a scenelist which content has been changed.
            ((SceneListManager)SceneListManager.getInstance()).SceneListChanged += SceneListManager_SceneListChanged;
        }

        /// <summary>
        /// Routes finalization through the base class disposal with disposing set to false.
        /// </summary>
        ~Executor()
        {
            Dispose(false);
        }

        public event LumosMessageEvent OnExecutorChanged;
        public event ExecutorActionEventHandler OnExecutingAction;

        /// <summary>
        /// Exceptions thrown by listeners are logged and swallowed, so a failing handler does not
        /// abort the command that raised the event. A throwing handler still stops the later
        /// handlers in the same invocation list.
        /// </summary>
        private void onExecutingAction(ExecutorActionEventArgs eventArgs)
        {
            try
            {
                OnExecutingAction?.Invoke(this, eventArgs);
            } catch(Exception e)
            {
                log.Error(string.Empty, e);
            }
        }

        /********************************
         * Public commands for Executor
         */
        public void go()
        {
            // With no list attached, every command here is a no-op and raises no executing event.
            if (_sceneList == null)
                return;

            _sceneList.go();
            onExecutingAction(new ExecutorActionEventArgs("go"));
        }

        public void stop()
        {
            if (_sceneList == null)
                return;
            _sceneList.stop();
            onExecutingAction(new ExecutorActionEventArgs("stop"));
        }

        public void goTo(int index)
        {
            if (_sceneList == null)
                return;
            _sceneList.goTo(index);
            onExecutingAction(new ExecutorActionEventArgs("goto", new object[]{ index}));
        }

        public void goNext(int index)
        {
            if (_sceneList == null)
                return;
            _sceneList.goNext(index);
            onExecutingAction(new ExecutorActionEventArgs("gonext", new object[]{ index}));
        }

        /// <summary>
        /// Flash behaviour depends on the configured flash mode. The event is raised after the
        /// lock, so the early returns inside the switch also skip it.
        /// </summary>
        public void flash(bool active)
        {
            // Repeated presses or releases are ignored, so a held key sending true twice changes
            // nothing.
            if (active == _flashActive)
                return;

            lock (_flashLock)
            {
                switch (_configuration.FlashMode)
                {
                    // FADE toggles. A press raises ActualValue to FlashUpperBound, and a release
                    // falls back to the fader-derived value. For example, with a linear fader at
                    // 0.3 and an upper bound of 1, pressing gives 1 and releasing gives 0.3.
                    case EExecutorFlashMode.FADE:
                        
                        if (_flashActive)
                        {
                            ActualValue = getActualValue();
                        }
                        else
                        {
                            ActualValue = FlashUpperBound;

                            // With FLASH_CAN_GO_TO set, a press on a list that has not started
                            // also starts it with go().
                            if (Options.HasFlag(EExecutorOptions.FLASH_CAN_GO_TO) && SceneList != null &&
                                (SceneList.State.HasFlag(ESceneListState.STARTED) == false))
                            {
                                go();
                            }
                        }

                        // Setting FlashActive makes the FaderValue setter stop overwriting
                        // ActualValue while the flash is held.
                        FlashActive=!_flashActive;

                        break;
                    
                    // NO_FADE changes no state here, but the flash event is still raised.
                    case EExecutorFlashMode.NO_FADE:
                        break;
                    
                    // ASSIGNED changes no state. With no list or an empty list, the method returns
                    // before raising the event.
                    case EExecutorFlashMode.ASSIGNED:
                        if (_sceneList == null)
                            return;
                        if (!_sceneList.Scenes.Any())
                            return;
                        break;
                    
                    // TEMPO_TAP plays the list on press and stops it on release, storing the given
                    // state instead of toggling.
                    case EExecutorFlashMode.TEMPO_TAP:
                        if (_sceneList == null)
                            return;

                        if (active)
                            _sceneList.play();
                        else
                            _sceneList.stop();

                        FlashActive = active;
                        break;
                }
            }

            onExecutingAction(new ExecutorActionEventArgs("flash", new object[] { active }));
        }

        /// <summary>
        /// Mirrors flash but is driven by the flash mode and tracked in SwopActive. In FADE mode it
        /// also raises SwopChanged.
        /// </summary>
        public void swop(bool active)
        {
            if (active == _swopActive)
                return;

            lock (_swopLock) { 
                switch (_configuration.FlashMode)
                {
                    case EExecutorFlashMode.FADE:
                        // The toggle happens before the value update, so SwopChanged listeners see
                        // the new state while ActualValue still holds the old value.
                        SwopActive = !_swopActive;
                        OnSwopChanged();
                        if (!active)
                        {
                            ActualValue = getActualValue();
                        }
                        else
                        {
                            ActualValue = FlashUpperBound;

                            // on swop "down", the SceneList should go into the first Scene when the Executor is set to FLASH_CAN_GO_TO.
                            if (Options.HasFlag(EExecutorOptions.FLASH_CAN_GO_TO) && SceneList != null && (SceneList.State.HasFlag(ESceneListState.STARTED) == false))
                            {
                                go();
                            }
                        }
                        break;
                    case EExecutorFlashMode.NO_FADE:
                        break;
                    case EExecutorFlashMode.ASSIGNED:
                        if (_sceneList == null)
                            return;
                        if (!_sceneList.Scenes.Any())
                            return;
                        break;
                    case EExecutorFlashMode.TEMPO_TAP:
                        if (_sceneList == null)
                            return;

                        if (active)
                            _sceneList.play();
                        else
                            _sceneList.stop();

                        SwopActive = active;
                        break;
                }
            }
            onExecutingAction(new ExecutorActionEventArgs("swop", new object[] { active }));
        }
        
        /// <summary>
        /// Passing noExecutingEvent as true applies the stomp without raising OnExecutingAction.
        /// </summary>
        public void stomp(bool active, bool noExecutingEvent)
        {
            // SwopProtect blocks stomping entirely, in both directions.
            if (SwopProtect)
                return;

            if (active == _stompActive)
                return;

            lock (_stompLock)
            {
                // The flag is set before the list is called, so it stays set even when the list
                // throws.
                StompActive = active;

                try
                {
                    if (_sceneList != null)
                        _sceneList.stomp(_stompActive);
                }
                catch (Exception e)
                {
                    // A failure in the list's stomp is logged as a warning and not rethrown.
                    log.Warn("Exception in Stomp: {0}", e, e.Message);
                }
            }

            if(!noExecutingEvent)
                onExecutingAction(new ExecutorActionEventArgs("stomp", new object[] { active }));
        }

        public void stomp(bool active)
        {
            stomp(active, false);
        }

        public void load(int index)
        {
            // Loads the scene at index into the list, then raises the load event.
            if (_sceneList == null)
                return; _sceneList.load(index); onExecutingAction(new ExecutorActionEventArgs("load", new object[] { index }));
        }

        public void goBack()
        {
            if (_sceneList == null)
                return;
            _sceneList.goBack();
            onExecutingAction(new ExecutorActionEventArgs("goback"));
        }

        public void play()
        {
            if (_sceneList == null)
                return;

            _sceneList.play();
            onExecutingAction(new ExecutorActionEventArgs("play"));
        }

        /// <summary>
        /// Toggles: a pausing list resumes with play, and any other state pauses. The pause event
        /// is raised either way.
        /// </summary>
        public void pause()
        {
            if (_sceneList == null)
                return;

            if (_sceneList.State != ESceneListState.PAUSING)
                _sceneList.pause();
            else if (_sceneList.State == ESceneListState.PAUSING)
                _sceneList.play();
            onExecutingAction(new ExecutorActionEventArgs("pause"));
        }

        /// <summary>
        /// A pausing list steps back, and a list that is exactly STARTED is paused, which itself
        /// raises a pause event. The pauseback event follows in every case with a list attached.
        /// </summary>
        public void pauseBack()
        {
            if (_sceneList == null)
                return;

            if (_sceneList.State == ESceneListState.PAUSING)
                goBack();
            else if (_sceneList.State == ESceneListState.STARTED)
                pause();
            onExecutingAction(new ExecutorActionEventArgs("pauseback"));
        }

        /// <summary>
        /// The active flag is always stored, even when no action is bound. A configured key that is
        /// not one of the registered action names does nothing; so does every key while no list is
        /// attached (a loaded project keeps its keys when its list is gone), because the dictionary
        /// is then empty.
        /// </summary>
        public void button1(bool active)
        {
            Button1Active = active;

            string k = _configuration?.Button1Key;
            if (!string.IsNullOrWhiteSpace(k) && buttonDelegates.TryGetValue(k, out ButtonDelegate d)) d?.Invoke(active);
        }

        public void button2(bool active)
        {
            Button2Active = active;

            string k = _configuration?.Button2Key;
            if (!string.IsNullOrWhiteSpace(k) && buttonDelegates.TryGetValue(k, out ButtonDelegate d)) d?.Invoke(active);
        }

        public void button3(bool active)
        {
            Button3Active = active;

            string k = _configuration?.Button3Key;
            if (!string.IsNullOrWhiteSpace(k) && buttonDelegates.TryGetValue(k, out ButtonDelegate d)) d?.Invoke(active);
        }

        public void button4(bool active)
        {
            Button4Active = active;

            string k = _configuration?.Button4Key;
            if (!string.IsNullOrWhiteSpace(k) && buttonDelegates.TryGetValue(k, out ButtonDelegate d)) d?.Invoke(active);
        }

        /// <summary>
        /// Sets ActualValue from a fader position passed in, mapped through the current fader type.
        /// </summary>
        private void setFadedValue(double value)
        {
            ActualValue = getActualValue(value);
        }

        private double getFaderValue()
        {
            return getFaderValue(_actualValue);
        }

        /// <summary>
        /// Inverse of getActualValue for the current fader type; an unrecognised fader type yields
        /// 0. For example, with LOGARITHMIC, an intensity of 0.5 gives a fader position of about
        /// 0.933.
        /// </summary>
        private double getFaderValue(double value)
        {
            switch (FaderType)
            {
                case EExecutorFaderType.LINEAR:
                    return value;
                case EExecutorFaderType.LOGARITHMIC:
                    // The tenth root undoes the tenth power applied in getActualValue.
                    return Math.Pow(value, 0.1);
            }
            return 0;
        }

        private double getActualValue()
        {
            return getActualValue(_faderValue);
        }

        /// <summary>
        /// Maps a fader position to the value sent to the list; an unrecognised fader type yields
        /// 0.
        /// </summary>
        private double getActualValue(double value)
        {
            switch (FaderType)
            {
                case EExecutorFaderType.LINEAR:
                    return value;
                case EExecutorFaderType.LOGARITHMIC:
                    // Raises the value to the tenth power. For example, 0.5 gives about 0.00098,
                    // and 1 stays 1. getFaderValue takes the tenth root, so a fader value read back
                    // from the list and mapped again returns the original intensity.
                    return Math.Pow(value, 10);
            }
            return 0;
        }

        #region ISceneListExecutor Memebers

        public ISceneList SceneList
        {
            // Setting closes the old list (fader to 0, handlers removed), loads the new one,
            // notifies OnExecutorChanged and then reports the new SceneListID. A null value
            // detaches the list.
            get => _sceneList;

            set
            {
                closeSceneList();

                _sceneList = value;

                loadSceneList();

                OnExecutorChanged?.Invoke(new ExecutorChangedMessage(ID));

                // The private setter ignores the value given and publishes the ID of the list now
                // attached.
                SceneListID = null;
            }
        }

        /// <summary>
        /// Detaches first, so an ID that the manager cannot resolve leaves the executor without a
        /// list.
        /// </summary>
        public void addSceneList(string sceneListID)
        {
            SceneList = null;
            ISceneList newSceneList = SceneListManager.getInstance().GetSceneListByID(sceneListID);
            SceneList = newSceneList;
        }

        public void removeSceneList()
        {
            SceneList = null;
        }

        #region ILookupable Memebers

        /// <summary>
        /// Resolves to this executor only when the path has no parts left after pointer. For
        /// example, parts of length 2 with pointer 2 return this, and pointer 1 returns null.
        /// </summary>
        public object lookupExecutor(string[] parts, int pointer)
        {
            if (parts.Length > pointer)
            {
                return null;
            }
            else
            {
                return this;
            }
        }

        #endregion

        #endregion

        #region IExecutor Members

        public void registerExecutor()
        {
            MessageManager.getInstance().registerMessageProducer(this);
        }

        /// <summary>
        /// Deregistering an executor that was never registered is treated as success.
        /// </summary>
        public void unregisterExecutor()
        {
            try
            {
                MessageManager.getInstance().deregisterMessageProducer(this);
            } catch (NotRegisteredException)
            {
            }
        }

        #endregion

        #region IGUIExecutor Members

        public string ID
        {
            get => _id;
        }

        public UInt32 ExecutorNumber
        {
            get => _executorNumber;
            // Raises a change notification even when the number is unchanged.
            set
            {
                _executorNumber = value;

                OnPropertyChanged(new PropertyChangedEventArgs("ExecutorNumber", value));
            }
        }

        public string SceneListID
        {
            get
            {
                if (_sceneList != null)
                    return _sceneList.ID;
                else
                    return null;
            }
            private set
            {
                string sceneList = null;
                if (_sceneList != null)
                    sceneList = _sceneList.ID;

                OnPropertyChanged(new PropertyChangedEventArgs("SceneListID", sceneList));
            }
        }

        /// <summary>
        /// The getter reads the attached list's GUIScenes directly and returns 0 without a list;
        /// the private setter exists to publish a count change.
        /// </summary>
        public int SceneCount
        {
            get
            {
                if (_sceneList != null)
                {
                    return _sceneList.GUIScenes.Count;
                }
                else
                {
                    return 0;
                }
            }
            private set
            {
                _sceneCount = value;
                OnPropertyChanged(new PropertyChangedEventArgs("SceneCount", value));
            }
        }

        public double FaderValue
        {
            get => _faderValue;
            // Clamps the value, publishes it, derives ActualValue unless a FADE flash or swop is
            // holding it, and may auto-start the list.
            set
            {
                // The equality test runs before clamping. With a bound of 1 and a current value of
                // 1, setting 1.5 passes the test and raises both events carrying 1.
                if (object.Equals(value, _faderValue)) return;

                // Check if _faderValue has a legal value
                if (value > FaderUpperBound)
                    value = FaderUpperBound;
                else if (value < 0)
                    value = 0;

                // Automatic go on sceneList
                bool wasZero = (_faderValue == 0) && (!(value == 0));

                // The previous position is passed along with the fader event, so listeners can see
                // the direction of the move.
                var oldValue = _faderValue;
                _faderValue = value;

                OnPropertyChanged(new PropertyChangedEventArgs("FaderValue", value));
                onExecutingAction(new ExecutorActionEventArgs("fader", new object[] { value, FaderMode, oldValue }));

                // With && binding tighter than ||, the condition reads: no flash or swop is held,
                // or the flash mode is not FADE.
                if (!FlashActive && !SwopActive || _configuration.FlashMode != EExecutorFlashMode.FADE)
                {
                    ActualValue = getActualValue(value);
                }
                // Auto-go fires only in INTENSITY mode, on a move up from exactly 0, with
                // FADER_CAN_GO_TO set and the list not yet started.
                if (_configuration.FaderMode == EExecutorFaderMode.INTENSITY && wasZero && Options.HasFlag(EExecutorOptions.FADER_CAN_GO_TO) && SceneList != null && (SceneList.State.HasFlag(ESceneListState.STARTED) == false))
                    go();
            }
        }

        public double ActualValue
        {
            get => _actualValue;
            set => SetActualValueWithMode(value, this.FaderMode);
        }

        /// <summary>
        /// When fromTimecoePlayer is true and faderMode matches the current mode, the value is
        /// applied as a fader position through FaderValue. That path re-enters here once with the
        /// mapped value, then pushes to the list again. Otherwise the value is stored directly as
        /// the actual value.
        /// </summary>
        public void SetActualValueWithMode(double value, EExecutorFaderMode faderMode, bool fromTimecoePlayer = false)
        {
            // The non-short-circuit & evaluates both operands; the result is the same as with &&.
            if (FaderMode == faderMode & fromTimecoePlayer)
                FaderValue = value;
            else _actualValue = value;

            // Reaching 0 with FADER_CAN_STOP set stops a started list. This also happens when
            // closeSceneList zeroes the fader of the outgoing list.
            if (_actualValue == 0 && Options.HasFlag(EExecutorOptions.FADER_CAN_STOP) && SceneList != null && (SceneList.State.HasFlag(ESceneListState.STARTED)))
            {
                stop();
            }

            // Pushed with the faderMode argument, which may differ from the configured FaderMode.
            setSceneListValue(faderMode);

            // The notification carries the value passed in, not the stored actual value.
            OnPropertyChanged(new PropertyChangedEventArgs("ActualValue", value));
        }

        public bool FlashActive
        {
            get => _flashActive;
            private set
            {
                _flashActive = value;
                OnPropertyChanged(new PropertyChangedEventArgs("FlashActive", value));
            }

        }

        public bool SwopActive
        {
            get => _swopActive;
            private set
            {
                _swopActive = value;
                OnPropertyChanged(new PropertyChangedEventArgs("SwopActive", value));
            }
        }

        public bool StompActive
        {
            get => _stompActive;
            private set
            {
                _stompActive = value;
                OnPropertyChanged(new PropertyChangedEventArgs("StompActive", value));
            }
        }

        public bool Button1Active
        {
            get => _button1Active;
            private set
            {
                _button1Active = value;
                OnPropertyChanged(new PropertyChangedEventArgs("Button1Active", value));
            }
        }

        public bool Button2Active
        {
            get => _button2Active;
            private set
            {
                _button2Active = value;
                OnPropertyChanged(new PropertyChangedEventArgs("Button2Active", value));
            }
        }

        public bool Button3Active
        {
            get => _button3Active;
            private set
            {
                _button3Active = value;
                OnPropertyChanged(new PropertyChangedEventArgs("Button3Active", value));
            }
        }

        public bool Button4Active
        {
            get => _button4Active;
            private set
            {
                _button4Active = value;
                OnPropertyChanged(new PropertyChangedEventArgs("Button4Active", value));
            }
        }

        #endregion

        #region ExecutorParameters

        /// <summary>
        /// The parameter properties below are pass-throughs to the configuration object, so changes
        /// raise notifications through _configuration_PropertyChanged.
        /// </summary>
        public string Name
        {
            get => _configuration.Name;
            set => _configuration.Name = value;
        }

        public EExecutorType ExecutorType
        {
            get => _configuration.ExecutorType;
            private set => _configuration.ExecutorType = value;
        }

        public EExecutorFaderMode FaderMode
        {
            get => _configuration.FaderMode;
            private set => _configuration.FaderMode = value;
        }

        public EExecutorFaderType FaderType
        {
            get => _configuration.FaderType;
            private set => _configuration.FaderType = value;
        }

        public bool SwopProtect
        {
            get => _configuration.SwopProtect;
            private set => _configuration.SwopProtect = value;
        }

        public double FaderUpperBound
        {
            get => _configuration.FaderUpperBound;
            private set => _configuration.FaderUpperBound = value;
        }

        public int FaderFadeUp
        {
            get => _configuration.FaderFadeUp;
            private set => _configuration.FaderFadeUp = value;
        }

        public int FaderFadeDown
        {
            get => _configuration.FaderFadeDown;
            private set => _configuration.FaderFadeDown = value;
        }

        public EExecutorFlashMode FlashMode
        {
            get => _configuration.FlashMode;
            private set => _configuration.FlashMode = value;
        }

        public double FlashUpperBound
        {
            get => _configuration.FlashUpperBound;
            private set => _configuration.FlashUpperBound = value;
        }

        public int FlashFadeUp
        {
            get => _configuration.FlashFadeUp;
            private set => _configuration.FlashFadeUp = value;
        }

        public int FlashFadeDown
        {
            get => _configuration.FlashFadeDown;
            private set => _configuration.FlashFadeDown = value;
        }

        public EExecutorIntensityPriority IntensityPriority
        {
            get => _configuration.IntensityPriority;
            private set => _configuration.IntensityPriority = value;
        }

        public EExecutorOptions Options
        {
            get => _configuration.Options;
        }

        public bool HasOption(EExecutorOptions o)
        {
            return _configuration.HasOption(o);
        }

        public void SetOption(EExecutorOptions o)
        {
            _configuration.SetOption(o);
        }

        public void ClearOption(EExecutorOptions o)
        {
            _configuration.ClearOption(o);
        }

        public string Button1Key
        {
            get => _configuration.Button1Key;
        }

        public string Button2Key
        {
            get => _configuration.Button2Key;
        }

        public string Button3Key
        {
            get => _configuration.Button3Key;
        }

        public string Button4Key
        {
            get => _configuration.Button4Key;
        }

        public bool Button1IsToggle
        {
            get => _configuration.Button1IsToggle;
        }

        public bool Button2IsToggle
        {
            get => _configuration.Button2IsToggle;
        }

        public bool Button3IsToggle
        {
            get => _configuration.Button3IsToggle;
        }

        public bool Button4IsToggle
        {
            get => _configuration.Button4IsToggle;
        }

        #endregion

        #region private Methods

        /// <summary>
        /// Plays the list if it is not already STARTED; a SERIAL executor also advances with go().
        /// </summary>
        private void startSceneList()
        {
            if (_sceneList.State != ESceneListState.STARTED)
            {
                _sceneList.play();
                if (_configuration.ExecutorType == EExecutorType.SERIAL)
                    _sceneList.go();
            }
        }

        /// <summary>
        /// Writes the actual value into the list property selected by the mode. DIMMER and SPEED
        /// leave the list untouched, as does a missing list.
        /// </summary>
        private void setSceneListValue(EExecutorFaderMode faderMode)
        {
            if (_sceneList == null)
                return;

            switch (faderMode)
            {
                case EExecutorFaderMode.INTENSITY:
                    {
                        _sceneList.Intensity = _actualValue;
                        break;
                    }
                case EExecutorFaderMode.FADE_TIME:
                    {
                        _sceneList.FadeFactor = _actualValue;
                        break;
                    }
                case EExecutorFaderMode.SPEED_TIME:
                    {
                        _sceneList.SpeedFactor = _actualValue;
                        break;
                    }

                case EExecutorFaderMode.DIMMER:
                    {
                        break;
                    }
                case EExecutorFaderMode.SPEED:
                    {
                        break;
                    }
            }
        }

        /// <summary>
        /// Subscribes to the new list, pulls the fader position from it, rebuilds the button map
        /// and fills any empty button keys with defaults. Without a list, it clears the map and all
        /// four keys.
        /// </summary>
        private void loadSceneList()
        {
            if (_sceneList != null)
            {
                _sceneList.ScenelistChanged += _sceneListChanged;
                _sceneList.PropertyChanged += SceneList_PropertyChanged;

                setFaderValueFromFadeMode(FaderMode);

                // Go, Stop, GoBack, Play, Pause and Pause/Back act only on press. Flash, Swop and
                // Stomp receive both press and release, because they hold state.
                buttonDelegates = new Dictionary<string, ButtonDelegate>()
                {
                    { "Go", (active) => { if (active) go(); } },
                    { "Stop", (active) => { if (active) stop(); } },
                    { "Flash", (active) => { flash(active); } },
                    { "Swop", (active) => { swop(active); } },
                    { "Stomp", (active) => { stomp(active); } },
                    { "GoBack", (active) => { if (active) goBack(); } },
                    { "Play", (active) => { if (active) play(); } },
                    { "Pause", (active) => { if (active) pause(); } },
                    { "Pause/Back", (active) => { if (active) pauseBack(); } },
                };

                // Publishes the available key names to the configuration, for example as choices
                // for the button keys.
                _configuration.ButtonEnum = buttonDelegates.Select(b => b.Key).ToArray();

                // Only empty keys get defaults, so keys already configured survive a list change.
                if (string.IsNullOrWhiteSpace(_configuration.Button1Key))
                    _configuration.Button1Key = "Flash";
                if (string.IsNullOrWhiteSpace(_configuration.Button2Key))
                    _configuration.Button2Key = "Pause/Back";
                if (string.IsNullOrWhiteSpace(_configuration.Button3Key))
                    _configuration.Button3Key = "Go";
                if (string.IsNullOrWhiteSpace(_configuration.Button4Key))
                    _configuration.Button4Key = "Stop";
            }
            else
            {
                buttonDelegates = new Dictionary<string, ButtonDelegate>();
                _configuration.Button1Key = _configuration.Button2Key = _configuration.Button3Key = _configuration.Button4Key = null;
            }
        }

        /// <summary>
        /// Reads the list value for the mode and converts it back into a fader position. Through
        /// the FaderValue setter, this writes the value back to the list. For example, a
        /// LOGARITHMIC intensity of 0.5 becomes a fader of about 0.933, which maps back to 0.5.
        /// </summary>
        private void setFaderValueFromFadeMode(EExecutorFaderMode faderMode)
        {
            if (_sceneList == null)
                return;

            switch (faderMode)
            {
                case EExecutorFaderMode.INTENSITY:
                {
                    FaderValue = getFaderValue(_sceneList.Intensity);
                    break;
                }
                case EExecutorFaderMode.FADE_TIME:
                {
                    FaderValue = getFaderValue(_sceneList.FadeFactor);
                    break;
                }
                case EExecutorFaderMode.SPEED_TIME:
                {
                    FaderValue = getFaderValue(_sceneList.SpeedFactor);
                    break;
                }
            }
        }

        /// <summary>
        /// Runs while the outgoing list is still attached, so zeroing the fader pushes 0 to that
        /// list, unless a FADE flash or swop is held.
        /// </summary>
        private void closeSceneList()
        {
            if (_sceneList != null)
            {
                _sceneList.ScenelistChanged -= _sceneListChanged;
                _sceneList.PropertyChanged -= SceneList_PropertyChanged;
            }

            FaderValue = 0;
        }

        #endregion

        #region ILumosSaveable Members

        public event PropertyChangedEvent PropertyChanged;

        /// <summary>
        /// For example, an ID of 7 gives /Executor/7, and ProducerID gives Executor/7.
        /// </summary>
        public string FQN
        {
            get { return "/Executor/" + ID; }
        }

        public string ProducerID
        {
            get { return "Executor/" + ID; }
        }

        public bool Dirty
        {
            get; protected set;
        }

        void ILumosSaveable.saveToManagedTree(ManagedTreeItem item, LumosIOContext context)
        {
            item.setValue("ID", ID);
            item.setValue("ExecutorNumber", ExecutorNumber);

                // SceneListID is written only while a list is attached, so a missing key on load
                // means no list.
                if(_sceneList!=null)
                    item.setValue("SceneListID", _sceneList.ID);

            item.setValue("FaderValue", FaderValue);
            item.setValue("ActualValue", ActualValue);

            // Configuration values go into the same tree item as the executor values.
            _configuration.saveToManagedTree(item, context);

            if (context.ResetDirty)
                Dirty = false;                
        }

        /// <summary>
        /// Order matters. Attaching the list first pulls the fader from the list, then the saved
        /// FaderValue and ActualValue override it. The configuration is loaded last, so saved
        /// button keys replace the defaults filled in on attach.
        /// </summary>
        void ILumosSaveable.loadFromManagedTree(ManagedTreeItem item, LumosIOContext context)
        {
            if (item.hasValue<UInt32>("ExecutorNumber"))
                ExecutorNumber = item.getValue<UInt32>("ExecutorNumber");

            if (item.hasValue<String>("SceneListID"))
            {
                // A list ID that no longer resolves is skipped, leaving the executor without a
                // list.
                ISceneList sl = SceneListManager.getInstance().GetSceneListByID(item.getValue<String>("SceneListID"));
                if (sl != null)
                    addSceneList(sl.ID);
            }

            if (item.hasValue<double>("FaderValue"))
                FaderValue = item.getValue<double>("FaderValue");

            if (item.hasValue<double>("ActualValue"))
                ActualValue = item.getValue<double>("ActualValue");

            _configuration.loadFromManagedTree(item, context);

            // Every setter above marks the executor dirty, so clearing the flag here restores a
            // clean state after a load.
            if (context.ResetDirty)
                Dirty = false;
        }
        #endregion

        #region IParameterable Memebers

        #region IParameterable<ExecutorParameter> Members

        /// <summary>
        /// Combines the configuration's parameters with ExecutorNumber, which this class handles
        /// itself.
        /// </summary>
        public List<ExecutorParameter> Parameters
        {
            get
            {
                string[] buttons = buttonDelegates.Select(d => d.Key).ToArray();
                List<ExecutorParameter> p = _configuration.Parameters.Cast<ExecutorParameter>().ToList();
                p.Add(new ExecutorParameter("ExecutorNumber", ExecutorParameter.EXECUTOR_NUMBER, typeof(UInt32)));
                return p;
            }
        }

        /// <summary>
        /// The configuration answers first. Only a null result falls through to ExecutorNumber,
        /// matched by name.
        /// </summary>
        public Object getParameter(ExecutorParameter parameter)
        {
            Object result = _configuration.getParameter(parameter);

            if (result == null)
            {
                if (object.Equals(parameter.Name, "ExecutorNumber"))
                    return ExecutorNumber;
            }

            return result;
        }
        /// <summary>
        /// ExecutorNumber is handled here only when the configuration rejects the parameter. It
        /// counts as success only when the number changes, and the value must be a boxed UInt32,
        /// because any other type throws on unboxing.
        /// </summary>
        public bool setParameter(ExecutorParameter parameter, Object value)
        {
            bool success = _configuration.setParameter(parameter, value);

            if (!success)
            {
                if (object.Equals(parameter.Name, "ExecutorNumber"))
                    if (success = ExecutorNumber != (UInt32)value)
                        ExecutorNumber = (UInt32)value;
            }

            // A ParameterChangedEventArgs is raised only on success, after any ExecutorNumber
            // notification.
            if (success)
                OnPropertyChanged(new ParameterChangedEventArgs("Parameter", parameter, value));

            return success;
        }

        /// <summary>
        /// Validation is delegated to the configuration alone.
        /// </summary>
        public bool testParameter(ExecutorParameter parameter, Object value)
        {
            return _configuration.testParameter(parameter, value);
        }

        #endregion

        /// <summary>
        /// Every configuration change is re-raised as this executor's change, which also sets
        /// Dirty.
        /// </summary>
        private void _configuration_PropertyChanged(Object sender, PropertyChangedEventArgs args)
        {
            OnPropertyChanged(args);

            string propertyName = args.PropertyName;
            // A new fader mode resyncs the fader from the list value that the mode controls.
            if (propertyName == "FaderMode")
            {
                OnFaderModeChanged((EExecutorFaderMode)args.NewValue);
            }
        }

        /// <summary>
        /// Every notification sets Dirty, including runtime ones such as FaderValue, FlashActive or
        /// button states.
        /// </summary>
        private void OnPropertyChanged(PropertyChangedEventArgs e)
        {
            Dirty = true;
            if (PropertyChanged != null)
            {
                PropertyChanged(this, e);
            }
        }

        #endregion

        #region OnFaderModeChanged
        private void OnFaderModeChanged(EExecutorFaderMode faderMode)
        {
            setFaderValueFromFadeMode(faderMode);
        }
        #endregion

        #region _sceneList_OnScenelistChanged
        /// <summary>
        /// Only a complete change or an added or deleted scene refreshes SceneCount; other change
        /// types are ignored.
        /// </summary>
        private void _sceneList_OnScenelistChanged(IMessage message)
        {
            ScenelistChangedMessage scenelistChangedMessage = (ScenelistChangedMessage)message;
            if (scenelistChangedMessage != null)
            {
                // Test for changed SceneList:
                if (scenelistChangedMessage.Type == ScenelistChangedMessage.EChangeType.COMPLETE_CHANGE ||
                    scenelistChangedMessage.Type == ScenelistChangedMessage.EChangeType.SCENE_ADDED_OR_DELETED)
                    //Update SceneCount
                    SceneCount = _sceneList.GUIScenes.Count;
            }
        }

        private void SceneList_PropertyChanged(Object sender, PropertyChangedEventArgs args)
        {
        }

        /// <summary>
        /// Listens to every list in the manager and reacts only when the removed list is the one
        /// attached here. Detaching it zeroes the fader and clears the button keys.
        /// </summary>
        private void SceneListManager_SceneListChanged(Messaging.Message.IMessage message)
        {
            ScenelistChangedMessage scenelistChangedMessage = (ScenelistChangedMessage)message;

            ScenelistChangedMessage.EChangeType type = scenelistChangedMessage.Type;

            if (type == ScenelistChangedMessage.EChangeType.SCENELIST_REMOVED)
            {
                String sceneListID = SceneListID;

                if (!string.IsNullOrEmpty(sceneListID) && object.Equals(sceneListID, scenelistChangedMessage.ScenelistID))
                {
                    SceneList = null;
                }
            }
        }
        #endregion

        /// <summary>
        /// Raised only from the FADE branch of swop, after SwopActive has changed.
        /// </summary>
        protected virtual void OnSwopChanged()
        {
            SwopChanged?.Invoke(this, EventArgs.Empty);
        }

        #region IDisposable Members

        public event EventHandler Disposed;

        /// <summary>
        /// Removes the manager subscription made in the constructor, which otherwise keeps this
        /// executor reachable from the manager. It also removes the list and configuration
        /// handlers, deregisters the producer and finally raises Disposed.
        /// </summary>
        protected override void DisposeHook(bool disposing)
        {
            base.DisposeHook(disposing);

            ((SceneListManager)SceneListManager.getInstance()).SceneListChanged -= SceneListManager_SceneListChanged;

            if (_sceneList != null)
            {
                _sceneList.ScenelistChanged -= _sceneListChanged;
                _sceneList.PropertyChanged -= SceneList_PropertyChanged;
            }

            if (_configuration != null)
                _configuration.PropertyChanged -= _configuration_PropertyChanged;

            try
            {
                unregisterExecutor();
            }
            catch (Exception e)
            {
                // The format places the ID in {0} and the name in {1}.
                log.Error("Error when unregistering while Disposing Executor {1}, ID: {0}.", e, ID, Name);
            }

            OnDispose();
        }

        private void OnDispose()
        {
            if (Disposed != null)
            {
                Disposed(this, EventArgs.Empty);
            }
        }

        #endregion
    }
}
