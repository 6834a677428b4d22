/*
 * Holds the settings of one cuelist: go-back, go-to and release times, the beat source, play,
 * release and mixer modes, priority, option flags, visible columns, and the defaults that new cues
 * start from, each default paired with an ESceneListDefaultSource. Fanned time values are kept
 * twice: a NonSerialized IFannedValue used at run time and a serializable NumericFannedValue copy.
 * Getters rebuild the runtime half from the copy when it is null, and setters rewrite one half
 * whenever the other changes. Generic editing goes through Parameters, which describes the
 * settings, and through getParameter and setParameter, which dispatch on the parameter name.
 * Public setters report through OnPropertyChanged, which sets Dirty; saveToManagedTree and
 * loadFromManagedTree persist everything and clear Dirty when the context asks for it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using LumosLIB.Kernel;
using org.symefen.lumos.Kernel.Beat;
using org.symefen.lumos.Kernel.DefaultConfiguration;
using org.symefen.lumos.Kernel.Master;
using org.symefen.lumos.Kernel.Mixer;
using org.symefen.lumos.Kernel.Naming;
using org.symefen.lumos.Kernel.Resource;
using org.symefen.lumos.Kernel.Scene;
using org.symefen.lumos.Kernel.Scene.Fanning;
using org.symefen.lumos.Kernel.Scene.Trigger;
using LumosLIB.Tools;
using Lumos.GUI.UICustomization;
using LumosLIB.Kernel.Scene.Fanning;

namespace org.symefen.lumos.Kernel.SceneList
{
    /// <summary>
    /// Serializable, so formatter-based serialization writes the whole object but skips every field
    /// tagged NonSerialized; those fields come back null, which is why each IFannedValue getter
    /// checks for null and rebuilds from its NumericFannedValue twin.
    /// </summary>
    [Serializable()]
    public class SceneListConfiguration : ISceneListConfiguration, IDefaultParameterable
    {

        /// <summary>
        /// Shared starting values: fade 2000, delay 0, go-back 5000, go-to 5000 and release 0. They
        /// seed both the serialized copies and the runtime instances built below.
        /// </summary>
        private static readonly NumericFannedValue fadeDefault = NumericFannedValue.FromInt(2000);
        private static readonly NumericFannedValue delayDefault = NumericFannedValue.FromInt(0);
        private static readonly NumericFannedValue goBackDefault = NumericFannedValue.FromInt(5000);
        private static readonly NumericFannedValue goToDefault = NumericFannedValue.FromInt(5000);
        private static readonly NumericFannedValue releaseDefault = NumericFannedValue.FromInt(0);
        /// <summary>
        /// Beat source used until another is chosen; it is the same kind of name that Parameters
        /// offers as beat source choices.
        /// </summary>
        private static readonly string beatSourceDefault = "SpeedMaster 1";

        /// <summary>
        /// Runtime instances built from the defaults when the object is constructed. Because they
        /// are NonSerialized, they are null after deserialization, and the matching getter rebuilds
        /// them from _guiGoBackTime, _guiGoToTime or _guiReleaseTime.
        /// </summary>
        [NonSerialized()] private IFannedValue _goBackTime = FannedValueManager.getInstance().getValueInstance(goBackDefault.Operator, goBackDefault.FanningValues);
        [NonSerialized()] private IFannedValue _goToTime = FannedValueManager.getInstance().getValueInstance(goToDefault.Operator, goToDefault.FanningValues);
        [NonSerialized()] private IFannedValue _releaseTime = FannedValueManager.getInstance().getValueInstance(releaseDefault.Operator, releaseDefault.FanningValues);
        /// <summary>
        /// Both beat source setters keep _beatSource and _guiBeatSource equal; BeatSource falls
        /// back to the GUI copy only when its own field is null.
        /// </summary>
        private string _beatSource = beatSourceDefault;
        /// <summary>
        /// Each default from here on has a sibling ESceneListDefaultSource field. getParameter and
        /// setParameter reach both under the same name prefix, and the source half under a name
        /// ending in Source.
        /// </summary>
        private ESceneListDefaultSource _defaultTriggerSource;
        private TriggerValue _defaultTrigger = TriggerValue.DEFAULT;
        private ESceneListDefaultSource _defaultNameSource;
        private string _defaultName = "New Cue";
        private ESceneListDefaultSource _defaultFadeTimeSource;

        /// <summary>
        /// Serialized half of the default fade time. It starts as the shared static fadeDefault
        /// instance, and getParameter returns it for DefaultFadeTime.
        /// </summary>
        private NumericFannedValue _defaultFadeTimeInternal = SceneListConfiguration.fadeDefault;
        /// <summary>
        /// A null down time means no separate down time is set. The DefaultFadeDownTime and
        /// DefaultDelayDownTime getters then return null instead of building an instance, and
        /// Parameters declares both as nullable.
        /// </summary>
        private NumericFannedValue _defaultFadeDownTimeInternal = null;
        /// <summary>
        /// Runtime half of _defaultFadeTimeInternal, built here from the same default and rebuilt
        /// lazily if it is null after deserialization.
        /// </summary>
        [NonSerialized()] private IFannedValue _defaultFadeTime = FannedValueManager.getInstance().getValueInstance(SceneListConfiguration.fadeDefault.Operator, SceneListConfiguration.fadeDefault.FanningValues);
        [NonSerialized()] private IFannedValue _defaultFadeDownTime = null;
        private ESceneListDefaultSource _defaultFadeDownTimeSource;
        private ESceneListDefaultSource _defaultDelayTimeSource;
        private NumericFannedValue _defaultDelayTimeInternal = delayDefault;
        private NumericFannedValue _defaultDelayDownTimeInternal = null;
        [NonSerialized()] private IFannedValue _defaultDelayTime = FannedValueManager.getInstance().getValueInstance(delayDefault.Operator, delayDefault.FanningValues);
        [NonSerialized()] private IFannedValue _defaultDelayDownTime = null;
        private ESceneListDefaultSource _defaultDelayDownTimeSource;
        private ESceneListDefaultSource _defaultActiveSource;
        private bool _defaultActive = true;
        private ESceneListDefaultSource _defaultAutoprepareSource;
        private bool _defaultAutoprepare = true;
        private ESceneListDefaultSource _defaultTakeFadesSource;
        private bool _defaultTakeFades = false;
        private ESceneListDefaultSource _defaultCommentSource;
        private string _defaultComment = string.Empty;
        /// <summary>
        /// These enum fields start at the zero value of their enum type, whichever member that is.
        /// </summary>
        private ESceneListPlayMode _playMode = 0;
        /// <summary>
        /// sbyte, so the priority range is -128 to 127. setParameter converts incoming values with
        /// Convert.ToSByte, which enforces that range.
        /// </summary>
        private sbyte _priority = 0;
        private ELastUsedUpdate _lastUsedUpdate = 0;
        private EMixerMode _mixerMode = 0;
        /// <summary>
        /// GUI copies are the serialized halves of GoBackTime, GoToTime and ReleaseTime and are
        /// what getParameter reports. They start as the shared static defaults.
        /// </summary>
        private NumericFannedValue _guiGoBackTime = goBackDefault;
        private NumericFannedValue _guiGoToTime = goToDefault;
        private NumericFannedValue _guiReleaseTime = releaseDefault;
        private string _guiBeatSource = beatSourceDefault;
        private ESceneListReleaseMode _releaseMode = 0;
        /// <summary>
        /// Five option bits start set. HasOption tests bits, so on a new instance
        /// HasOption(ESceneListOptions.Visible) is true until
        /// ClearOption(ESceneListOptions.Visible) removes that bit.
        /// </summary>
        private ESceneListOptions _options = ESceneListOptions.DefaultDelayActive | ESceneListOptions.DelayDownActive | ESceneListOptions.FadeDownActive | ESceneListOptions.TriggerActive | ESceneListOptions.Visible;
        /// <summary>
        /// Four columns start visible; ColumnVisible tests these bits the same way HasOption does.
        /// </summary>
        private ESceneListColumnsVisible _columnsVisible = ESceneListColumnsVisible.CueName | ESceneListColumnsVisible.Fade | ESceneListColumnsVisible.Delay | ESceneListColumnsVisible.Trigger;
        private EGoNextBehavior _goNextBehavior = EGoNextBehavior.GoToNextScene;
        private EBeatTriggerStyle _triggerStyle = EBeatTriggerStyle.TOGGLE;

        /// <summary>
        /// Runtime go-back time. The getter creates the instance from _guiGoBackTime whenever the
        /// field is null. The setter stores the instance and rebuilds the serialized copy from
        /// value.Operators[0] and value.ToObjectArray(), so the copy carries only the first
        /// operator. It then raises a change named GUIGoBackTime. The setter needs a non-null
        /// value, because it reads value.Operators.
        /// </summary>
        public IFannedValue GoBackTime
        {
            get
            {
                if (_goBackTime == null)
                    _goBackTime = FannedValueManager.getInstance().getValueInstance(_guiGoBackTime.Operator, _guiGoBackTime.FanningValues);
                return _goBackTime;
            }
            set
            {
                _goBackTime = value;
                _guiGoBackTime = NumericFannedValue.FromOperatorAndValues(value.Operators[0], value.ToObjectArray(), EUiValueType.None);
                OnPropertyChanged(new PropertyChangedEventArgs("GUIGoBackTime", _guiGoBackTime));
            }
        }

        /// <summary>
        /// Same pattern as GoBackTime. It is paired with _guiGoToTime, keeps only the first
        /// operator in the copy, and reports the change as GUIGoToTime.
        /// </summary>
        public IFannedValue GoToTime
        {
            get
            {
                if (_goToTime == null)
                    _goToTime = FannedValueManager.getInstance().getValueInstance(_guiGoToTime.Operator, _guiGoToTime.FanningValues);
                return _goToTime;
            }
            set
            {
                _goToTime = value;
                _guiGoToTime = NumericFannedValue.FromOperatorAndValues(value.Operators[0], value.ToObjectArray(), EUiValueType.None);
                OnPropertyChanged(new PropertyChangedEventArgs("GUIGoToTime", _guiGoToTime));
            }
        }

        /// <summary>
        /// Same pattern as GoBackTime. It is paired with _guiReleaseTime and reports the change as
        /// GUIReleaseTime, so a runtime assignment also updates what getParameter returns for
        /// ReleaseTime.
        /// </summary>
        public IFannedValue ReleaseTime
        {
            get
            {
                if (_releaseTime == null)
                    _releaseTime = FannedValueManager.getInstance().getValueInstance(_guiReleaseTime.Operator, _guiReleaseTime.FanningValues);
                return _releaseTime;
            }
            set
            {
                _releaseTime = value;
                _guiReleaseTime = NumericFannedValue.FromOperatorAndValues(value.Operators[0], value.ToObjectArray(), EUiValueType.None);
                OnPropertyChanged(new PropertyChangedEventArgs("GUIReleaseTime", _guiReleaseTime));
            }
        }

        /// <summary>
        /// The getter falls back to the GUI copy when _beatSource is null. The setter writes both
        /// fields and raises GUIBeatSource, the name listeners see for either property.
        /// </summary>
        public string BeatSource
        {
            get
            {
                if (_beatSource == null)
                    _beatSource = _guiBeatSource;
                return _beatSource;
            }
            set
            {
                _beatSource = value;
                _guiBeatSource = value;
                OnPropertyChanged(new PropertyChangedEventArgs("GUIBeatSource", _guiBeatSource));
            }
        }

        /// <summary>
        /// The Default* properties and their sources have private setters, so only this class
        /// assigns them, mainly from setParameter and loadFromManagedTree. Unlike the public
        /// settings, they raise no PropertyChanged and leave Dirty unchanged.
        /// </summary>
        public ESceneListDefaultSource DefaultTriggerSource
        {
            get { return _defaultTriggerSource; }
            private set { _defaultTriggerSource = value; }
        }

        /// <summary>
        /// TriggerValue pairs a trigger name with a value. setParameter replaces it with a new
        /// TriggerValue when either part changes, keeping the other part.
        /// </summary>
        public TriggerValue DefaultTrigger
        {
            get { return _defaultTrigger; }
            private set { _defaultTrigger = value; }
        }

        public ESceneListDefaultSource DefaultNameSource
        {
            get { return _defaultNameSource; }
            private set { _defaultNameSource = value; }
        }

        public string DefaultName
        {
            get { return _defaultName; }
            private set { _defaultName = value; }
        }

        public ESceneListDefaultSource DefaultFadeTimeSource
        {
            get { return _defaultFadeTimeSource; }
            private set { _defaultFadeTimeSource = value; }
        }

        /// <summary>
        /// Read side of the default fade time. The getter rebuilds the runtime instance from
        /// _defaultFadeTimeInternal when it is null, and it assumes that serialized half is
        /// non-null. The private setter, used when loading, stores the instance and derives the
        /// serialized half from its first operator and its values.
        /// </summary>
        public IFannedValue DefaultFadeTime
        {
            get
            {
                if (_defaultFadeTime == null)
                    _defaultFadeTime = FannedValueManager.getInstance().getValueInstance(_defaultFadeTimeInternal.Operator, _defaultFadeTimeInternal.FanningValues);
                return _defaultFadeTime;
            }
            private set
            {
                _defaultFadeTime = value;
                _defaultFadeTimeInternal = NumericFannedValue.FromOperatorAndValues(value.Operators[0], value.ToObjectArray(), EUiValueType.None);
            }
        }

        /// <summary>
        /// Works in the opposite direction: assigning the serialized half immediately builds a
        /// fresh runtime instance, so when setParameter writes a new fade time both halves change
        /// together.
        /// </summary>
        private NumericFannedValue DefaultFadeTimeInternal
        {
            get { return _defaultFadeTimeInternal; }
            set
            {
                _defaultFadeTimeInternal = value;
                _defaultFadeTime = FannedValueManager.getInstance().getValueInstance(value.Operator, value.FanningValues);
            }
        }

        public ESceneListDefaultSource DefaultFadeDownTimeSource
        {
            get { return _defaultFadeDownTimeSource; }
            private set { _defaultFadeDownTimeSource = value; }
        }

        /// <summary>
        /// Nullable. When both halves are null the getter returns null. The setter carries null
        /// through to the serialized half, so a cleared down time stays cleared once the runtime
        /// instance is dropped and rebuilt.
        /// </summary>
        public IFannedValue DefaultFadeDownTime
        {
            get
            {
                if (_defaultFadeDownTime == null && _defaultFadeDownTimeInternal != null)
                    _defaultFadeDownTime = FannedValueManager.getInstance().getValueInstance(_defaultFadeDownTimeInternal.Operator, _defaultFadeDownTimeInternal.FanningValues);
                return _defaultFadeDownTime;
            }
            private set
            {
                _defaultFadeDownTime = value;
                if(value != null)
                    _defaultFadeDownTimeInternal = NumericFannedValue.FromOperatorAndValues(value.Operators[0], value.ToObjectArray(), EUiValueType.None);
                else
                    _defaultFadeDownTimeInternal = null;
            }
        }

        /// <summary>
        /// Assigning null here also clears the runtime instance; any other value gets a new
        /// instance built from its operator and fanning values.
        /// </summary>
        private NumericFannedValue DefaultFadeDownTimeInternal
        {
            get { return _defaultFadeDownTimeInternal; }
            set
            {
                _defaultFadeDownTimeInternal = value;
                if(value != null)
                    _defaultFadeDownTime = FannedValueManager.getInstance().getValueInstance(value.Operator, value.FanningValues);
                else
                    _defaultFadeDownTime = null;
            }
        }

        public ESceneListDefaultSource DefaultDelayTimeSource
        {
            get { return _defaultDelayTimeSource; }
            private set { _defaultDelayTimeSource = value; }
        }

        /// <summary>
        /// Same pattern as DefaultFadeTime, except that the private setter also accepts null and
        /// clears the serialized half in that case.
        /// </summary>
        public IFannedValue DefaultDelayTime
        {
            get
            {
                if (_defaultDelayTime == null)
                    _defaultDelayTime = FannedValueManager.getInstance().getValueInstance(_defaultDelayTimeInternal.Operator, _defaultDelayTimeInternal.FanningValues);
                return _defaultDelayTime;
            }
            private set
            {
                _defaultDelayTime = value;
                if(value != null)
                    _defaultDelayTimeInternal = NumericFannedValue.FromOperatorAndValues(value.Operators[0], value.ToObjectArray(), EUiValueType.None);
                else
                    _defaultDelayTimeInternal = null;
            }
        }

        /// <summary>
        /// Used by getParameter and setParameter. Assigning it keeps the runtime instance in step,
        /// or nulls it when the value is null.
        /// </summary>
        private NumericFannedValue DefaultDelayTimeInternal
        {
            get { return _defaultDelayTimeInternal; }
            set
            {
                _defaultDelayTimeInternal = value;
                if (value != null)
                    _defaultDelayTime = FannedValueManager.getInstance().getValueInstance(value.Operator, value.FanningValues);
                else
                    _defaultDelayTime = null;
            }
        }

        public ESceneListDefaultSource DefaultDelayDownTimeSource
        {
            get { return _defaultDelayDownTimeSource; }
            private set { _defaultDelayDownTimeSource = value; }
        }

        /// <summary>
        /// Nullable like DefaultFadeDownTime: it returns null when no down delay is set and builds
        /// an instance only when a serialized value exists.
        /// </summary>
        public IFannedValue DefaultDelayDownTime
        {
            get
            {
                if (_defaultDelayDownTime == null && _defaultDelayDownTimeInternal != null)
                    _defaultDelayDownTime = FannedValueManager.getInstance().getValueInstance(_defaultDelayDownTimeInternal.Operator, _defaultDelayDownTimeInternal.FanningValues);
                return _defaultDelayDownTime;
            }
            private set
            {
                _defaultDelayDownTime = value;
                if(value != null)
                    _defaultDelayDownTimeInternal = NumericFannedValue.FromOperatorAndValues(value.Operators[0], value.ToObjectArray(), EUiValueType.None);
                else
                    _defaultDelayDownTimeInternal = null;
            }
        }

        /// <summary>
        /// Serialized half of the down delay. Assigning null clears both halves; any other value
        /// builds a matching runtime instance.
        /// </summary>
        private NumericFannedValue DefaultDelayDownTimeInternal
        {
            get { return _defaultDelayDownTimeInternal; }
            set
            {
                _defaultDelayDownTimeInternal = value;
                if (value != null)
                    _defaultDelayDownTime = FannedValueManager.getInstance().getValueInstance(value.Operator, value.FanningValues);
                else
                    _defaultDelayDownTime = null;
            }
        }

        public ESceneListDefaultSource DefaultActiveSource
        {
            get { return _defaultActiveSource; }
            private set { _defaultActiveSource = value; }
        }

        public bool DefaultActive
        {
            get { return _defaultActive; }
            private set { _defaultActive = value; }
        }

        public ESceneListDefaultSource DefaultAutoprepareSource
        {
            get { return _defaultAutoprepareSource; }
            private set { _defaultAutoprepareSource = value; }
        }

        public bool DefaultAutoprepare
        {
            get { return _defaultAutoprepare; }
            private set { _defaultAutoprepare = value; }
        }

        public ESceneListDefaultSource DefaultTakeFadesSource
        {
            get { return _defaultTakeFadesSource; }
            private set { _defaultTakeFadesSource = value; }
        }

        /// <summary>
        /// Taking fades starts off, while DefaultActive and DefaultAutoprepare start on.
        /// </summary>
        public bool DefaultTakeFades
        {
            get { return _defaultTakeFades; }
            private set { _defaultTakeFades = value; }
        }

        public ESceneListDefaultSource DefaultCommentSource
        {
            get { return _defaultCommentSource; }
            private set { _defaultCommentSource = value; }
        }

        public string DefaultComment
        {
            get { return _defaultComment; }
            private set { _defaultComment = value; }
        }

        /// <summary>
        /// Raises its change under SourceForLTPPriority, the same name getParameter and
        /// setParameter use for this setting, rather than under the property name.
        /// </summary>
        public ELastUsedUpdate LastUsedUpdate
        {
            get { return _lastUsedUpdate; }
            set
            {
                _lastUsedUpdate = value;
                OnPropertyChanged(new PropertyChangedEventArgs("SourceForLTPPriority", value));
            }
        }

        /// <summary>
        /// Raises the event and marks Dirty on every assignment, even when the mode is unchanged.
        /// </summary>
        public EMixerMode MixerMode
        {
            get { return _mixerMode; }
            set
            {
                _mixerMode = value;
                OnPropertyChanged(new PropertyChangedEventArgs("MixerMode", value));
            }
        }


        /// <summary>
        /// Raises the event and marks Dirty on every assignment, like MixerMode.
        /// </summary>
        public EBeatTriggerStyle TriggerStyle
        {
            get { return _triggerStyle; }
            set
            {
                _triggerStyle = value;
                OnPropertyChanged(new PropertyChangedEventArgs("TriggerStyle", value));
            }
        }

        /// <summary>
        /// Setter used by setParameter. It stores the value, then assigns a freshly built runtime
        /// instance to GoBackTime. That setter replaces _guiGoBackTime with a copy rebuilt from the
        /// instance and raises GUIGoBackTime, and this setter then raises GUIGoBackTime again with
        /// the value passed in.
        /// </summary>
        public NumericFannedValue GUIGoBackTime
        {
            get
            {
                return _guiGoBackTime;
            }
            set
            {
                _guiGoBackTime = value;
                GoBackTime = FannedValueManager.getInstance().getValueInstance(value.Operator, value.FanningValues);
                OnPropertyChanged(new PropertyChangedEventArgs("GUIGoBackTime", value));
            }
        }

        /// <summary>
        /// Same sequence as GUIGoBackTime: it builds a runtime instance, lets GoToTime rebuild
        /// _guiGoToTime from it, and raises GUIGoToTime twice.
        /// </summary>
        public NumericFannedValue GUIGoToTime
        {
            get
            {
                return _guiGoToTime;
            }
            set
            {
                _guiGoToTime = value;
                GoToTime = FannedValueManager.getInstance().getValueInstance(value.Operator, value.FanningValues);
                OnPropertyChanged(new PropertyChangedEventArgs("GUIGoToTime", value));
            }
        }

        /// <summary>
        /// Same sequence as GUIGoBackTime, for the release time and GUIReleaseTime.
        /// </summary>
        public NumericFannedValue GUIReleaseTime
        {
            get
            {
                return _guiReleaseTime;
            }
            set
            {
                _guiReleaseTime = value;
                ReleaseTime = FannedValueManager.getInstance().getValueInstance(value.Operator, value.FanningValues);
                OnPropertyChanged(new PropertyChangedEventArgs("GUIReleaseTime", value));
            }
        }

        /// <summary>
        /// Writes the GUI field, then lets BeatSource write both fields and raise GUIBeatSource,
        /// after which the event is raised again here.
        /// </summary>
        public string GUIBeatSource
        {
            get
            {
                return _guiBeatSource;
            }
            set
            {
                _guiBeatSource = value;
                BeatSource = value;
                OnPropertyChanged(new PropertyChangedEventArgs("GUIBeatSource", value));
            }
        }

        /// <summary>
        /// Raises ReleaseMode on every assignment. getParameter hands the mode out wrapped by
        /// GetValueContainer.
        /// </summary>
        public ESceneListReleaseMode ReleaseMode
        {
            get { return _releaseMode; }
            set
            {
                _releaseMode = value;
                OnPropertyChanged(new PropertyChangedEventArgs("ReleaseMode", value));
            }
        }

        /// <summary>
        /// Raises only when the mode actually differs, so assigning the current mode neither
        /// notifies nor marks Dirty.
        /// </summary>
        public ESceneListPlayMode PlayMode
        {
            get { return _playMode; }
            set
            {
                if (_playMode != value)
                {
                    _playMode = value;
                    OnPropertyChanged(new PropertyChangedEventArgs("PlayMode", value));
                }
            }
        }

        /// <summary>
        /// Same change check as PlayMode, so assigning the current priority leaves Dirty unchanged.
        /// </summary>
        public sbyte Priority
        {
            get { return _priority; }
            set
            {
                if (_priority != value)
                {
                    _priority = value;
                    OnPropertyChanged(new PropertyChangedEventArgs("Priority", value));
                }
            }
        }

        /// <summary>
        /// The setter raises Options on every assignment. SetOption and ClearOption go through it,
        /// so even setting a bit that is already set marks Dirty.
        /// </summary>
        public ESceneListOptions Options
        {
            get { return _options; }
            set
            {
                _options = value;
                OnPropertyChanged(new PropertyChangedEventArgs("Options", value));
            }
        }

        /// <summary>
        /// True only when every bit of option is set. With the default options, Visible |
        /// TriggerActive gives true, and passing zero always gives true.
        /// </summary>
        public bool HasOption(ESceneListOptions option)
        {
            return (Options & option) == option;
        }

        /// <summary>
        /// Adds the bits with OR. Bits already set stay set, and the setter still raises Options.
        /// </summary>
        public void SetOption(ESceneListOptions option)
        {
            Options |= option;
        }

        /// <summary>
        /// Removes the bits with AND NOT. Clearing Visible from the default leaves the other four
        /// default bits.
        /// </summary>
        public void ClearOption(ESceneListOptions option)
        {
            Options &= ~option;
        }

        /// <summary>
        /// Hide columns from the GUI.
        /// 
        /// This is for GUI usage, writing code that uses
        /// this information is not intended.
        /// </summary>
        public ESceneListColumnsVisible ColumnsVisible
        {
            get { return _columnsVisible; }
            set
            {
                if (_columnsVisible != value)
                {
                    _columnsVisible = value;
                    OnPropertyChanged(new PropertyChangedEventArgs("ColumnsVisible", value));
                }
            }
        }

        /// <summary>
        /// Same all-bits test as HasOption, applied to ColumnsVisible.
        /// </summary>
        public bool ColumnVisible(ESceneListColumnsVisible column)
        {
            return (ColumnsVisible & column) == column;
        }

        /// <summary>
        /// Goes through the ColumnsVisible setter, which raises nothing when the column was already
        /// visible.
        /// </summary>
        public void SetColumnVisible(ESceneListColumnsVisible column)
        {
            ColumnsVisible |= column;
        }

        public void SetColumnInvisible(ESceneListColumnsVisible column)
        {
            ColumnsVisible &= ~column;
        }

        /// <summary>
        /// Raises GoNextBehavior on every assignment; the methods below treat the value as a set of
        /// flags.
        /// </summary>
        public EGoNextBehavior GoNextBehavior
        {
            get { return _goNextBehavior; }
            set
            {
                _goNextBehavior = value;
                OnPropertyChanged(new PropertyChangedEventArgs("GoNextBehavior", value));
            }
        }

        /// <summary>
        /// True only when every bit of behavior is set in GoNextBehavior.
        /// </summary>
        public bool HasBehavior(EGoNextBehavior behavior)
        {
            return (GoNextBehavior & behavior) == behavior;
        }

        public void SetBehavior(EGoNextBehavior behavior)
        {
            GoNextBehavior |= behavior;
        }

        /// <summary>
        /// Removes the given bits through the GoNextBehavior setter, which raises the change even
        /// if nothing was cleared.
        /// </summary>
        public void ClearBehavior(EGoNextBehavior behavior)
        {
            GoNextBehavior &= ~behavior;
        }

        #region Parameterable
        /// <summary>
        /// Shorthand for the common case: Element and Writable options, not nullable, and no enum
        /// choices.
        /// </summary>
        private IEnumerable<GenericParameter> defaultWithSource(string id, string displayName, Type type, ParameterCategory category)
        {
            return defaultWithSource(id, displayName, type, category, EGenericParameterOptions.Element | EGenericParameterOptions.Writable, false, null);
        }

        /// <summary>
        /// Produces two parameters per default. The first is built from ESceneListDefaultSource and
        /// named id followed by the name ParameterTools supplies; its display name is displayName,
        /// a space and the supplied display name. The second is the value parameter named id.
        /// getParameter and setParameter tell the two apart only by a name ending in Source, so the
        /// source parameter is reached only if its supplied name ends that way.
        /// </summary>
        private IEnumerable<GenericParameter> defaultWithSource(string id, string displayName, Type type, ParameterCategory category, EGenericParameterOptions options, bool nullable, object[] enumValues)
        {
            return new List<GenericParameter>
            {
                ParameterTools.GetParameterFromEnum<ESceneListDefaultSource, SceneListParameter>((name,dpName,paraType, eV) => new SceneListParameter(id+name, displayName + " " + dpName, paraType, category, eV)),
                new SceneListParameter(id, displayName, type, category, options, enumValues) { IsNullable = nullable }
            };
        }

        /// <summary>
        /// Builds a new list on each read, so the beat source and trigger choices reflect what
        /// exists at that moment. Enum settings come from ParameterTools with GetParameterInstance
        /// as the factory. Flags enums expand into several parameters, and each default adds a
        /// source and value pair in the Cue Defaults category.
        /// </summary>
        public List<GenericParameter> Parameters
        {
            get
            {
                ParameterCategory defaultCategory = new ParameterCategory("Cue Defaults");
                var parameters = new List<GenericParameter>
                {
                    new SceneListParameter("GoBackTime", SceneListParameter.GOBACK_TIME, typeof (NumericFannedValue), EGenericParameterOptions.Writable) { ValueType = EUiValueType.String },
                    new SceneListParameter("GoToTime", SceneListParameter.GOTO_TIME, typeof (NumericFannedValue), EGenericParameterOptions.Writable){ ValueType = EUiValueType.String },
                    new SceneListParameter("ReleaseTime", SceneListParameter.RELEASE_TIME, typeof (NumericFannedValue), EGenericParameterOptions.Writable){ ValueType = EUiValueType.String }
                };

                // Beat source choices are every speed master name in the order MasterManager
                // gives, then the manual beat provider's name last.
                List<String> spList = new List<String>();
                spList.AddRange(from sm in MasterManager.getInstance().SpeedMaster select sm.Name);
                spList.Add(ManualBeatProvider.getInstance().Name);

                parameters.Add(new SceneListParameter("BeatSource", SceneListParameter.BEAT_SOURCE,typeof (string), EGenericParameterOptions.Writable, spList.ToArray()));
                parameters.Add(new SceneListParameter("Priority", "Priority", typeof(sbyte)));
                parameters.Add(ParameterTools.GetParameterFromEnum<ELastUsedUpdate, SceneListParameter>(GetParameterInstance));
                parameters.Add(ParameterTools.GetParameterFromEnum<EMixerMode, SceneListParameter>(GetParameterInstance));
                parameters.Add(ParameterTools.GetParameterFromEnum<ESceneListReleaseMode, SceneListParameter>(GetParameterInstance));
                parameters.Add(ParameterTools.GetParameterFromEnum<ESceneListPlayMode, SceneListParameter>(GetParameterInstance));
                // getParameter and setParameter send any name starting with Options,
                // GoNextBehavior or ColumnsVisible to the flag helpers, so the generated names
                // must keep those prefixes.
                parameters.AddRange(ParameterTools.GetParametersFromFlagsEnum<ESceneListOptions, SceneListParameter>(GetParameterInstance));
                parameters.AddRange(ParameterTools.GetParametersFromFlagsEnum<EGoNextBehavior, SceneListParameter>(GetParameterInstance, true));
                parameters.AddRange(ParameterTools.GetParametersFromFlagsEnum<ESceneListColumnsVisible, SceneListParameter>(GetParameterInstance, true));
                parameters.AddRange(defaultWithSource("DefaultActive", SceneListParameter.SCENE_ACTIVE, typeof(bool), defaultCategory));
                parameters.AddRange(defaultWithSource("DefaultAutoPrepare", SceneListParameter.SCENE_AUTO_PREPARE, typeof(bool), defaultCategory));
                parameters.AddRange(defaultWithSource("DefaultComment", SceneListParameter.SCENE_COMMENT, typeof(string), defaultCategory));
                // The time defaults pass only Writable, without Element. Only the two down times
                // are nullable, matching the rule that null means no separate down time.
                parameters.AddRange(defaultWithSource("DefaultDelayTime", SceneListParameter.SCENE_DELAY_TIME, typeof(NumericFannedValue), defaultCategory, EGenericParameterOptions.Writable, false, null));
                parameters.AddRange(defaultWithSource("DefaultDelayDownTime", SceneListParameter.SCENE_DELAY_DOWN_TIME, typeof(NumericFannedValue), defaultCategory, EGenericParameterOptions.Writable, true, null));
                parameters.AddRange(defaultWithSource("DefaultFadeTime", SceneListParameter.SCENE_FADE_TIME, typeof(NumericFannedValue), defaultCategory, EGenericParameterOptions.Writable, false, null));
                parameters.AddRange(defaultWithSource("DefaultFadeDownTime", SceneListParameter.SCENE_FADE_DOWN_TIME,typeof(NumericFannedValue), defaultCategory, EGenericParameterOptions.Writable, true, null));
                parameters.AddRange(defaultWithSource("DefaultName", SceneListParameter.SCENE_NAME, typeof(string), defaultCategory));
                parameters.AddRange(defaultWithSource("DefaultTakeFades", SceneListParameter.SCENE_TAKE_FADES, typeof(bool), defaultCategory));
                // Trigger choices are the names of the expressions registered with
                // SceneTriggerManager when the list is built.
                parameters.AddRange(defaultWithSource("DefaultTrigger", SceneListParameter.SCENE_TRIGGER, typeof(string), defaultCategory, EGenericParameterOptions.Element | EGenericParameterOptions.Writable, false, SceneTriggerManager.getInstance().RegisteredExpressions.Select(c => c.Name).ToArray()));
                // The trigger value gets a single parameter with no source half. Its name also
                // starts with DefaultTrigger, which decides the order of the name checks in
                // getParameter and setParameter.
                parameters.Add(new SceneListParameter("DefaultTriggerValue", SceneListParameter.SCENE_TRIGGER_VALUE,typeof (string), defaultCategory));

                return parameters;
            }
        }

        /// <summary>
        /// Dispatches on parameter.Name. Plain settings are matched by exact name, and flag groups
        /// and defaults by prefix. A name ending in Source returns that default's source enum
        /// wrapped by GetValueContainer. Times come back as their serialized NumericFannedValue
        /// halves, not as runtime instances.
        /// </summary>
        public object getParameter(GenericParameter parameter)
        {
            string name = parameter.Name;

            if (Object.Equals(name, "GoBackTime"))
            {
                return GUIGoBackTime;
            }
            if (Object.Equals(name, "GoToTime"))
            {
                return GUIGoToTime;
            }
            if (Object.Equals(name, "ReleaseTime"))
            {
                return GUIReleaseTime;
            }
            if (Object.Equals(name, "BeatSource"))
            {
                return GUIBeatSource;
            }
            // Enum settings are returned wrapped by GetValueContainer, while Priority is returned
            // as a raw sbyte.
            if (Object.Equals(name, "ReleaseMode"))
            {
                return ReleaseMode.GetValueContainer();
            }
            if (Object.Equals(name, "PlayMode"))
            {
                return PlayMode.GetValueContainer();
            }
            if (Object.Equals(name, "Priority"))
            {
                return Priority;
            }
            if (Object.Equals(name, "SourceForLTPPriority"))
            {
                return LastUsedUpdate.GetValueContainer();
            }
            if (Object.Equals(name, "MixerMode"))
            {
                return MixerMode.GetValueContainer();
            }
            
            // For flag groups, the parameter itself works out which bit it stands for and asks the
            // given test method, such as HasOption, whether that bit is set.
            if (name.StartsWith("Options"))
            {
                return parameter.GetValueForFlagsParameter<ESceneListOptions>(HasOption);
            }

            if (name.StartsWith("GoNextBehavior"))
            {
                return parameter.GetValueForFlagsParameter<EGoNextBehavior>(HasBehavior);
            }

            if (name.StartsWith("ColumnsVisible"))
            {
                return parameter.GetValueForFlagsParameter<ESceneListColumnsVisible>(ColumnVisible);
            }

            if (name.StartsWith("DefaultActive"))
            {
                if (name.EndsWith("Source"))
                    return DefaultActiveSource.GetValueContainer();

                return DefaultActive;
            }
            if (name.StartsWith("DefaultAutoPrepare"))
            {
                if (name.EndsWith("Source"))
                    return DefaultAutoprepareSource.GetValueContainer();

                return DefaultAutoprepare;
            }
            if (name.StartsWith("DefaultComment"))
            {
                if (name.EndsWith("Source"))
                    return DefaultCommentSource.GetValueContainer();

                return DefaultComment;
            }
            // Returns the serialized half, which for the down variants may be null when no down
            // time is set.
            if (name.StartsWith("DefaultDelayTime"))
            {
                if (name.EndsWith("Source"))
                    return DefaultDelayTimeSource.GetValueContainer();

                return DefaultDelayTimeInternal;
            }
            if (name.StartsWith("DefaultDelayDownTime"))
            {
                if (name.EndsWith("Source"))
                    return DefaultDelayDownTimeSource.GetValueContainer();

                return DefaultDelayDownTimeInternal;
            }
            if (name.StartsWith("DefaultFadeTime"))
            {
                if (name.EndsWith("Source"))
                    return DefaultFadeTimeSource.GetValueContainer();

                return DefaultFadeTimeInternal;
            }
            if (name.StartsWith("DefaultFadeDownTime"))
            {
                if (name.EndsWith("Source"))
                    return DefaultFadeDownTimeSource.GetValueContainer();

                return DefaultFadeDownTimeInternal;
            }
            if (name.StartsWith("DefaultName"))
            {
                if (name.EndsWith("Source"))
                    return DefaultNameSource.GetValueContainer();

                return DefaultName;
            }
            if (name.StartsWith("DefaultTakeFades"))
            {
                if (name.EndsWith("Source"))
                    return DefaultTakeFadesSource.GetValueContainer();

                return DefaultTakeFades;
            }
            // Must stay before the DefaultTrigger prefix test below. DefaultTriggerValue also
            // starts with DefaultTrigger and would otherwise return the trigger name instead of
            // the trigger's value.
            if (Object.Equals(name, "DefaultTriggerValue"))
            {
                return DefaultTrigger.Value;
            }
            if (name.StartsWith("DefaultTrigger"))
            {
                if (name.EndsWith("Source"))
                    return DefaultTriggerSource.GetValueContainer();

                return DefaultTrigger.Trigger;
            }
            // Any name not matched above yields null.
            return null;
        }

        /// <summary>
        /// Returns whether the stored value changed for the time, beat source and default value
        /// branches. It returns true regardless for the enum, priority, flag and source branches,
        /// and false for a name it does not recognise. Values are cast directly, so a value of the
        /// wrong type throws InvalidCastException instead of returning false.
        /// </summary>
        public bool setParameter(GenericParameter parameter, object value)
        {
            string name = parameter.Name;
            bool changed = false;
            if (Object.Equals(name, "GoBackTime"))
            {
                // changed is assigned inside the condition. An equal NumericFannedValue leaves the
                // property, the events and Dirty untouched and makes the method return false.
                if (changed = !Equals(_guiGoBackTime, (NumericFannedValue)value)) 
                    GUIGoBackTime = (NumericFannedValue) value;
            }
            else
            if (Object.Equals(name, "GoToTime"))
            {
                if (changed = !Equals(_guiGoToTime, (NumericFannedValue)value))
                    GUIGoToTime = (NumericFannedValue)value;
            }
            else
            if (Object.Equals(name, "ReleaseTime"))
            {
                if (changed = !Equals(_guiReleaseTime, (NumericFannedValue)value))
                    GUIReleaseTime = (NumericFannedValue)value;
            }
            else
            if (Object.Equals(name, "BeatSource"))
            {
                // Compared before the cast, so a null or equal name counts as no change.
                if (changed = !Equals(_guiBeatSource, value))
                    GUIBeatSource = (String) value;
            }
            else
            if (Object.Equals(name, "ReleaseMode"))
            {
                // GetValue unwraps the container into the enum; the setter then raises ReleaseMode
                // even if the mode is the same.
                ReleaseMode = ParameterValueContainer.GetValue<ESceneListReleaseMode>(value);
                return true;
            }
            else
            if (Object.Equals(name, "PlayMode"))
            {
                PlayMode = ParameterValueContainer.GetValue<ESceneListPlayMode>(value);
                return true;
            }
            else
            if (Object.Equals(name, "Priority"))
            {
                // Convert.ToSByte accepts numbers or numeric strings in the range -128 to 127. For
                // example, 100 becomes 100, while 200 throws OverflowException.
                Priority = Convert.ToSByte(value);
                return true;
            }
            else
            if (Object.Equals(name, "SourceForLTPPriority"))
            {
                // Casts the value straight to ParameterValueContainer, unlike the GetValue helper
                // used elsewhere, so any other object throws InvalidCastException.
                LastUsedUpdate = (ELastUsedUpdate) ((ParameterValueContainer) value).Value;
                return true;
            }
            else
            if (Object.Equals(name, "MixerMode"))
            {
                MixerMode = ParameterValueContainer.GetValue<EMixerMode>(value);
                return true;
            }
            else
            if (name.StartsWith("Options"))
            {
                // The value must be a bool. The parameter picks its bit and calls SetOption for
                // true or ClearOption for false.
                parameter.SetValueForFlagsParameter<ESceneListOptions>((bool)value, SetOption, ClearOption);
                return true;
            }
            else
            if (name.StartsWith("GoNextBehavior"))
            {
                parameter.SetValueForFlagsParameter<EGoNextBehavior>((bool)value, SetBehavior, ClearBehavior);
                return true;
            }
            else
            if (name.StartsWith("ColumnsVisible"))
            {
                parameter.SetValueForFlagsParameter<ESceneListColumnsVisible>((bool)value, SetColumnVisible, SetColumnInvisible);
                return true;
            }
            else
            if (name.StartsWith("DefaultActive"))
            {
                if (name.EndsWith("Source"))
                {
                    // Source fields are written directly, with no event and no Dirty flag, and the
                    // branch reports true even when nothing changed.
                    _defaultActiveSource = ParameterValueContainer.GetValue<ESceneListDefaultSource>(value);
                    return true;
                }
                // DefaultActive goes through its private setter, so the change raises no event and
                // only the return value reports it.
                if (changed = DefaultActive != (bool) value)
                    DefaultActive = (bool) value;
            }
            else
            if (name.StartsWith("DefaultAutoPrepare"))
            {
                if (name.EndsWith("Source"))
                {
                    _defaultAutoprepareSource = ParameterValueContainer.GetValue<ESceneListDefaultSource>(value);
                    return true;
                }
                if (changed = DefaultAutoprepare != (bool) value)
                    DefaultAutoprepare = (bool) value;
            }
            else
            if (name.StartsWith("DefaultComment"))
            {
                if (name.EndsWith("Source"))
                {
                    _defaultCommentSource = ParameterValueContainer.GetValue<ESceneListDefaultSource>(value);
                    return true;
                }
                if (changed = DefaultComment != (string) value)
                    DefaultComment = (string) value;
            }
            else
            if (name.StartsWith("DefaultDelayTime"))
            {
                if (name.EndsWith("Source"))
                {
                    _defaultDelayTimeSource = ParameterValueContainer.GetValue<ESceneListDefaultSource>(value);
                    return true;
                }

                // Writing through DefaultDelayTimeInternal rebuilds the runtime instance at once,
                // so DefaultDelayTime reflects the new value immediately.
                if (changed = !Equals(DefaultDelayTimeInternal, (NumericFannedValue) value))
                    DefaultDelayTimeInternal = (NumericFannedValue) value;
            }
            else
            if (name.StartsWith("DefaultDelayDownTime"))
            {
                if (name.EndsWith("Source"))
                {
                    _defaultDelayDownTimeSource = ParameterValueContainer.GetValue<ESceneListDefaultSource>(value);
                    return true;
                }
                // Compared with the uncast value, so passing null where a down delay exists counts
                // as a change and clears both halves.
                if (changed = !Equals(DefaultDelayDownTimeInternal, value))
                    DefaultDelayDownTimeInternal = (NumericFannedValue) value;
            }
            else
            if (name.StartsWith("DefaultFadeTime"))
            {
                if (name.EndsWith("Source"))
                {
                    _defaultFadeTimeSource = ParameterValueContainer.GetValue<ESceneListDefaultSource>(value);
                    return true;
                }
                if (changed = !Equals(DefaultFadeTimeInternal, (NumericFannedValue) value))
                    DefaultFadeTimeInternal = (NumericFannedValue) value;
            }
            else
            if (name.StartsWith("DefaultFadeDownTime"))
            {
                if (name.EndsWith("Source"))
                {
                    _defaultFadeDownTimeSource = ParameterValueContainer.GetValue<ESceneListDefaultSource>(value);
                    return true;
                }
                if (changed = !Equals(DefaultFadeDownTimeInternal, (NumericFannedValue) value))
                    DefaultFadeDownTimeInternal = (NumericFannedValue) value;
            }
            else
            if (name.StartsWith("DefaultName"))
            {
                if (name.EndsWith("Source"))
                {
                    _defaultNameSource = ParameterValueContainer.GetValue<ESceneListDefaultSource>(value);
                    return true;
                }
                if (changed = DefaultName != (string) value)
                    DefaultName = (string) value;
            }
            else
            if (name.StartsWith("DefaultTakeFades"))
            {
                if (name.EndsWith("Source"))
                {
                    _defaultTakeFadesSource = ParameterValueContainer.GetValue<ESceneListDefaultSource>(value);
                    return true;
                }
                if (changed = DefaultTakeFades != (bool) value)
                    DefaultTakeFades = (bool) value;
            }
            else
            if (Object.Equals(name, "DefaultTriggerValue"))
            {
                // Keeps the current trigger name and replaces only its value; the DefaultTrigger
                // branch below does the reverse.
                if (changed = DefaultTrigger.Value != (string) value)
                    DefaultTrigger = new TriggerValue(DefaultTrigger.Trigger, (string) value);
            }
            else
            if (name.StartsWith("DefaultTrigger"))
            {
                if (name.EndsWith("Source"))
                {
                    _defaultTriggerSource = ParameterValueContainer.GetValue<ESceneListDefaultSource>(value);
                    return true;
                }
                if (changed = DefaultTrigger.Trigger != (string) value)
                    DefaultTrigger = new TriggerValue((string) value, DefaultTrigger.Value);
            }
            
            else
                return false;
            
            // Reached only by the branches that compare old and new values; it returns false when
            // an equal value was supplied.
            return changed;
        }

        /// <summary>
        /// Accepts every value; problems surface only as cast or conversion exceptions in
        /// setParameter.
        /// </summary>
        public bool testParameter(GenericParameter parameter, object value)
        {
            return true;
        }
        #endregion Parameterable

        #region ILumosSaveable
        /// <summary>
        /// Set to true by OnPropertyChanged and cleared by saving or loading when the context
        /// allows it.
        /// </summary>
        public bool Dirty { get; protected set; } = false;


        /// <summary>
        /// Writes every parameter through SaveParameters, then stores the runtime fanned values and
        /// the beat source explicitly under keys named after their parameters. Down times may be
        /// null and are stored as such. Dirty is cleared only when there is no context or the
        /// context's ResetDirty is true.
        /// </summary>
        public void saveToManagedTree(ManagedTreeItem item, LumosIOContext context)
        {
            this.SaveParameters(item);

            item.setValue("DefaultDelayTime", DefaultDelayTime);
            item.setValue("DefaultDelayDownTime", DefaultDelayDownTime);
            item.setValue("DefaultFadeTime", DefaultFadeTime);
            item.setValue("DefaultFadeDownTime", DefaultFadeDownTime);

            item.setValue("GoBackTime", GoBackTime);
            item.setValue("GoToTime", GoToTime);
            item.setValue("ReleaseTime", ReleaseTime);
            item.setValue("BeatSource", BeatSource);

            if(context == null || context.ResetDirty)
            	Dirty = false;
        }

        /// <summary>
        /// Strips hyphens from stored names before LoadParameters matches them, so Go-Back-Time is
        /// read as GoBackTime.
        /// </summary>
        private static String ConvertName(string name)
        {
            name = name.Replace("-", "");
            return name;
        }

        /// <summary>
        /// Maps text spellings to enum member names before LoadParameters parses them. For
        /// ReleaseMode, "when last Cue ends" becomes WhenLastCueEnds. For any parameter ending in
        /// Source, "Last set" becomes LastSet. Any other text, such as ManualOnly, is returned
        /// unchanged.
        /// </summary>
        private static string ConvertValue(GenericParameter p, string v)
        {
            switch (p.Name)
            {
                case "ReleaseMode":
                    switch (v)
                    {
                        case "manual only":
                            return "ManualOnly";
                        case "with GO":
                            return "WithGo";
                        case "when last Cue ends":
                            return "WhenLastCueEnds";
                    }
                    break;
                default:
                    if (p.Name.EndsWith("Source"))
                    {
                        switch(v)
                        {
                            case "Last set":
                                return "LastSet";
                            case "Set in Defaults":
                                return "SetInDefaults";
                        }
                    }
                    break;
            }
            return v;
        }

        /// <summary>
        /// Loads parameters first, then overrides each fanned value and the beat source that the
        /// tree holds, so those explicit entries win. The public setters used here raise change
        /// events and mark Dirty, which is why Dirty is cleared at the end when the context asks
        /// for it.
        /// </summary>
        public void loadFromManagedTree(ManagedTreeItem item, LumosIOContext context)
        {
            this.LoadParameters(item, ConvertName, ConvertValue);

            // Assigned through the private IFannedValue setter so the serialized half is rebuilt
            // from the loaded instance's first operator and values.
            if (item.hasValue<IFannedValue>("DefaultDelayTime"))
                DefaultDelayTime = item.getValue<IFannedValue>("DefaultDelayTime");
            if (item.hasValue<IFannedValue>("DefaultDelayDownTime"))
                DefaultDelayDownTime = item.getValue<IFannedValue>("DefaultDelayDownTime");
            if (item.hasValue<IFannedValue>("DefaultFadeTime"))
                DefaultFadeTime = item.getValue<IFannedValue>("DefaultFadeTime");
            if (item.hasValue<IFannedValue>("DefaultFadeDownTime"))
                DefaultFadeDownTime = item.getValue<IFannedValue>("DefaultFadeDownTime");
            if (item.hasValue<IFannedValue>("GoBackTime"))
                GoBackTime = item.getValue<IFannedValue>("GoBackTime");
            if (item.hasValue<IFannedValue>("GoToTime"))
                GoToTime = item.getValue<IFannedValue>("GoToTime");
            if (item.hasValue<IFannedValue>("ReleaseTime"))
                ReleaseTime = item.getValue<IFannedValue>("ReleaseTime");
            if (item.hasValue<string>("BeatSource"))
                BeatSource = item.getValue<string>("BeatSource");
            if (context == null || context.ResetDirty)
                Dirty = false;
        }
        #endregion ILumosSaveable

        /// <summary>
        /// The field target puts NonSerialized on the event's backing delegate, so serializing the
        /// object carries no subscribers along.
        /// </summary>
        [field:NonSerialized()]
        public event PropertyChangedEvent PropertyChanged;

        public Type ParameterType
        {
            get { return typeof(SceneListParameter); }
        }

        public String ConfigurationName
        {
            get { return "Cuelist"; }
        }

        /// <summary>
        /// Marks Dirty before notifying, so handlers already see the object as changed; with no
        /// subscribers, only Dirty is set.
        /// </summary>
        private void OnPropertyChanged(PropertyChangedEventArgs args)
        {
            Dirty = true;
            if (PropertyChanged != null)
                PropertyChanged(this, args);
        }

        /// <summary>
        /// Delegates copying to ObjectCopier. Any NonSerialized fanned value that is null in the
        /// copy is rebuilt by its getter on first read.
        /// </summary>
        public IDefaultParameterable Clone()
        {
            return ObjectCopier.Clone(this);
        }

        /// <summary>
        /// Factory passed to the ParameterTools enum and flags helpers in Parameters; it creates a
        /// SceneListParameter with the given enum choices.
        /// </summary>
        private static SceneListParameter GetParameterInstance(string name, string displayName, Type paraType, object[] enumValues)
        {
            return new SceneListParameter(name, displayName, paraType, enumValues);
        }

        /// <summary>
        /// Factory overload that places the new SceneListParameter in the given category instead of
        /// supplying enum choices.
        /// </summary>
        private static SceneListParameter GetParameterInstance(string name, string displayName, Type paraType, ParameterCategory cat)
        {
            return new SceneListParameter(name, displayName, paraType, cat);
        }
    }
}
