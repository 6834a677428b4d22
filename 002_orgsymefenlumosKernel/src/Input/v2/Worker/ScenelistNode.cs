/*
 * Binds one graph node to one cue list from the scene-list manager. The Cuelist input is resolved
 * to a list by number, ID or name. The node mirrors that list's properties onto eleven output
 * ports and turns trigger and value inputs into calls on the list. Linking runs through the
 * Scenelist property, which moves the list's event subscriptions and refreshes every output, while
 * the manager's added, removed and changed events relink, unlink or request processing. Each
 * output setter writes and reports only on a real change, so the list's own events raise
 * OnProcessRequested only when an output actually moved.
 */
using LumosLIB.Kernel.Log;
using LumosLIB.Tools;
using LumosLIB.Tools.I18n;
using org.symefen.lumos.Kernel.Messaging;
using org.symefen.lumos.Kernel.Messaging.Message;
using org.symefen.lumos.Kernel.Naming;
using org.symefen.lumos.Kernel.Project;
using org.symefen.lumos.Kernel.Scene;
using org.symefen.lumos.Kernel.SceneList;
using System;
using System.Linq;
using System.Threading.Tasks;

namespace org.symefen.lumos.Kernel.Input.v2.Worker
{
    public class ScenelistNode : AbstractNode, InputClass.IWrapperGraphNode
    {
        /// <summary>
        /// Used only to record exceptions thrown while resolving the linked list in
        /// setScenelistInternal.
        /// </summary>
        private static readonly ILumosLog log = LumosLogger.getInstance(typeof(ScenelistNode));

        // Ports Linked Objects
        private SceneListManager sm;
        #region Ports

        #region Port - Outputs

        // Port 1 - Outputs
        // port outputID 
        private IGraphNodeOutputPort outputID;

        // Port 2 - Outputs
        // port outputName
        private IGraphNodeOutputPort outputName;

        // Port 3 - Outputs
        // port outputNumber 
        private IGraphNodeOutputPort outputNumber;

        // Port 4 - Outputs
        // port outputState
        private IGraphNodeOutputPort outputState;

        // Port 5 - Outputs
        // port outputCurrentCueID 
        private IGraphNodeOutputPort outputCurrentCueID;

        // Port 6 - Outputs
        // port outputNextCueID 
        private IGraphNodeOutputPort outputNextCueID;

        // Port 7 - Outputs
        // port outputCueCount 
        private IGraphNodeOutputPort outputCueCount;

        // Port 8 - Outputs
        // port outputIsReleasing
        private IGraphNodeOutputPort outputIsReleasing;

        // Port 9 - Outputs
        // port outputFadeFactor 
        private IGraphNodeOutputPort outputFadeFactor;

        // Port 10 - Outputs
        // port outputIntensity 
        private IGraphNodeOutputPort outputIntensity;

        // Port 11 - Outputs
        // port outputSpeedFactor 
        private IGraphNodeOutputPort outputSpeedFactor;

        #endregion

        #region Port - Inputs

        // Port 1 - Inputs
        // port inputScenelist
        private IGraphNodeInputPort inputScenelist;

        // Port 2 - Inputs
        // port inputGo
        private IGraphNodeInputPort inputGo;
        /// <summary>
        /// Previous GO level, kept so the setter can detect a rising edge; it starts false, so the
        /// first true after creation triggers.
        /// </summary>
        private bool go;
        public bool? Go
        {
            get { return go; }
            set
            {
                // Fires only on a false-to-true transition: input values true, true, false, true
                // call go() twice. A null value counts as false and re-arms the trigger. With no
                // list linked nothing is called, but the level is still recorded, so a held true
                // will not fire once a list links.
                if (!go && value == true)
                    Scenelist?.go();

                go = value == true;
            }
        }

        // Port 3 - Inputs
        // port inputGoBack 
        private IGraphNodeInputPort inputGoBack;
        private bool goBack;
        public bool? GoBack
        {
            get { return goBack; }
            set
            {
                // Same rising-edge rule as GO: a held true calls goBack() once, and false or null
                // re-arms it.
                if (!goBack && value == true)
                    Scenelist?.goBack();

                goBack = value == true;
            }
        }

        // Port 4 - Inputs
        // port inputGoNext
        private IGraphNodeInputPort inputGoNext;
        /// <summary>
        /// Last scene index forwarded to goNext, or null when the input did not resolve to a scene.
        /// </summary>
        private int? goNext;
        public int? GoNext
        {
            get { return goNext; }
            set
            {
                // Fires when a resolved index differs from the stored one: 2 then 2 calls
                // goNext(2) once, while 2, null, 2 calls it twice because the unresolved value in
                // between clears the stored index.
                if (goNext != value && value.HasValue)
                    Scenelist?.goNext(value.Value);

                goNext = value;
            }
        }

        // Port 5 - Inputs
        // port inputGoTo 
        private IGraphNodeInputPort inputGoTo;
        private int? goTo;
        public int? GoTo
        {
            get { return goTo; }
            set
            {
                // Same change rule as GO NEXT, calling goTo with the resolved index.
                if (goTo != value && value.HasValue)
                    Scenelist?.goTo(value.Value);

                goTo = value;
            }
        }

        // Port 6 - Inputs
        // port inputPlay 
        private IGraphNodeInputPort inputPlay;
        private bool play;
        public bool? Play
        {
            get { return play; }
            set
            {
                // Rising edge as for GO; a held true calls play() once.
                if (!play && value == true)
                    Scenelist?.play();

                play = value == true;
            }
        }

        // Port 7 - Inputs
        // port inputPause
        private IGraphNodeInputPort inputPause;
        private bool pause;
        public bool? Pause
        {
            get { return pause; }
            set
            {
                // Rising edge as for GO; a held true calls pause() once.
                if (!pause && value == true)
                    Scenelist?.pause();

                pause = value == true;
            }
        }

        // Port 8 - Inputs
        // port inputStop
        private IGraphNodeInputPort inputStop;
        private bool stop;
        public bool? Stop
        {
            get { return stop; }
            set
            {
                // Rising edge as for GO, but stop() is queued on the thread pool, so the setter
                // returns before stop() runs and any output refresh it causes may arrive on a pool
                // thread.
                if (!stop && value == true)
                    Task.Run(() => Scenelist?.stop());

                stop = value == true;
            }
        }

        // Port 9 - Inputs
        // port inputLoad
        private IGraphNodeInputPort inputLoad;
        private int? load;
        public int? Load
        {
            get { return load; }
            set
            {
                // Same change rule as GO NEXT, calling load with the resolved index.
                if (load != value && value.HasValue)
                    Scenelist?.load(value.Value);

                load = value;
            }
        }

        // Port 10 - Inputs
        // port inputStomp
        private IGraphNodeInputPort inputStomp;
        private bool stomp;
        public bool? Stomp
        {
            get { return stomp; }
            set
            {
                // Unlike the other switches, stomp() is called on every input change with the
                // current level, true or false, not only on a rising edge; null is passed as
                // false.
                Scenelist?.stomp(value == true);

                stomp = value == true;
            }
        }

        // Port 11 - Inputs
        // port inputReset
        private IGraphNodeInputPort inputReset;
        private bool reset;
        public bool? Reset
        {
            get { return reset; }
            set
            {
                if (!reset && value == true)
                    Scenelist?.reset();

                reset = value == true;
            }
        }

        // Port 12 - Inputs
        // port inputFadeFactor
        private IGraphNodeInputPort inputFadeFactor;

        // Port 13 - Inputs
        // port inputIntensity
        private IGraphNodeInputPort inputIntensity;

        // Port 14 - Inputs
        // port inputSpeedFactor
        private IGraphNodeInputPort inputSpeedFactor;

        #endregion

        #endregion

        // Class to link
        private ISceneList _scenelist;
        /// <summary>
        /// Assigning a different instance moves the four event subscriptions from the old list to
        /// the new one and refreshes every output. Assigning the same instance does nothing, which
        /// keeps a handler from being attached twice. Null is valid and clears the outputs to null.
        /// The setter never requests processing itself; callers that need it call
        /// OnProcessRequested.
        /// </summary>
        public ISceneList Scenelist
        {
            get { return _scenelist; }
            private set
            {
                if (_scenelist != value)
                {
                    // unlink old
                    if (_scenelist != null)
                    {
                        // Detaching before the field is replaced stops the old list from driving
                        // this node's outputs afterwards.
                        _scenelist.PropertyChanged -= Scenelist_PropertyChanged;
                        _scenelist.SceneChanged -= Scenelist_SceneChanged;
                        _scenelist.ScenelistChanged -= Scenelist_ScenelistChanged;
                        _scenelist.FadeChanged -= Scenelist_FadeChanged;
                    }

                    // set new
                    _scenelist = value;

                    // register new
                    if (_scenelist != null)
                    {
                        _scenelist.PropertyChanged += Scenelist_PropertyChanged;
                        _scenelist.SceneChanged += Scenelist_SceneChanged;
                        _scenelist.ScenelistChanged += Scenelist_ScenelistChanged;
                        _scenelist.FadeChanged += Scenelist_FadeChanged;
                    }

                    // ID is written directly, without the change check the other outputs use.
                    outputID.Value = _scenelist?.ID;
                    setOutputName();
                    setOutputNumber();
                    setOutputState();
                    setOutputCurrentCueIDIndex();
                    setOutputNextCueIDIndex();
                    setOutputCueCount();
                    setOutputIsReleasing();
                    setOutputFadeFactor();
                    setOutputIntensity();
                    setOutputSpeedFactor();
                }
            }
        }

        // Naming
        public static readonly string NAME = DummyT._("Cuelist");

        /// <summary>
        /// Type key passed to the base constructor for this node kind.
        /// </summary>
        public static readonly string SCENELIST_TYPE = "__Scenelist";

        #region MemberInput(Name|Value)

        /// <summary>
        /// Name of the Cuelist input port; inputScenelist is null until AddDefaultPorts has run.
        /// </summary>
        public string MemberInputName => inputScenelist.Name;

        /// <summary>
        /// The Cuelist input's raw value as text, or null when the port holds no value.
        /// </summary>
        public string MemberInputValue => inputScenelist.Value?.ToString();

        #endregion

        #region Events

        private void Scenelist_ScenelistChanged(IMessage message)
        {
            // Each check runs on its own, so a structure change that alters both the next cue and
            // the count requests processing twice.
            if (setOutputNextCueIDIndex())
                OnProcessRequested();

            if (setOutputCueCount())
                OnProcessRequested();
        }

        private void Scenelist_SceneChanged(IMessage message)
        {
        }

        private void Scenelist_FadeChanged(IMessage message)
        {
            // IsReleasing raises no change of its own; a release fade reports through FadeChanged.
            if (setOutputIsReleasing())
                OnProcessRequested();
        }

        // output ports handling

        // check if port needs to be updated
        private bool setOutputName()
        {
            // object.Equals compares boxed values and treats two nulls as equal, so with no list
            // linked and the port already null this returns false.
            if (object.Equals(outputName.Value, Scenelist?.Name))
                return false;

            outputName.Value = Scenelist?.Name;
            return true;
        }
        private bool setOutputNumber()
        {
            if (object.Equals(outputNumber.Value, Scenelist?.Number))
                return false;

            outputNumber.Value = Scenelist?.Number;
            return true;
        }
        private bool setOutputState()
        {
            if (object.Equals(outputState.Value, Scenelist?.State))
                return false;

            outputState.Value = Scenelist?.State;
            return true;
        }
        /// <summary>
        /// Writes the ID of the scene at the list's Index. ElementAtOrDefault yields null when
        /// there is no scene at that position, e.g. Index 5 in a list of 3 scenes, and a null
        /// Scenes collection also gives null.
        /// </summary>
        private bool setOutputCurrentCueIDIndex()
        {
            if (object.Equals(outputCurrentCueID.Value, Scenelist?.Index))
                return false;

            if (Scenelist != null)
                outputCurrentCueID.Value = Scenelist.Scenes?.ElementAtOrDefault(Scenelist.Index)?.ID;
            else
                outputCurrentCueID.Value = null;

            return true;
        }
        /// <summary>
        /// Same lookup as the current cue, using NextIndex to pick the scene.
        /// </summary>
        private bool setOutputNextCueIDIndex()
        {
            if (object.Equals(outputNextCueID.Value, Scenelist?.NextIndex))
                return false;

            if (Scenelist != null)
                outputNextCueID.Value = Scenelist.Scenes?.ElementAtOrDefault(Scenelist.NextIndex)?.ID;
            else
                outputNextCueID.Value = null;

            return true;
        }
        private bool setOutputCueCount()
        {
            // Size of the Scenes collection, or null when no list is linked or the list has no
            // collection.
            if (object.Equals(outputCueCount.Value, Scenelist?.Scenes?.Count))
                return false;

            outputCueCount.Value = Scenelist?.Scenes?.Count;
            return true;
        }
        private bool setOutputIsReleasing()
        {
            if (object.Equals(outputIsReleasing.Value, Scenelist?.IsReleasing))
                return false;

            outputIsReleasing.Value = Scenelist?.IsReleasing;
            return true;
        }
        private bool setOutputFadeFactor()
        {
            if (object.Equals(outputFadeFactor.Value, Scenelist?.FadeFactor))
                return false;

            outputFadeFactor.Value = Scenelist?.FadeFactor;
            return true;
        }
        private bool setOutputIntensity()
        {
            if (object.Equals(outputIntensity.Value, Scenelist?.Intensity))
                return false;

            outputIntensity.Value = Scenelist?.Intensity;
            return true;
        }
        private bool setOutputSpeedFactor()
        {
            if (object.Equals(outputSpeedFactor.Value, Scenelist?.SpeedFactor))
                return false;

            outputSpeedFactor.Value = Scenelist?.SpeedFactor;
            return true;
        }

        // input ports handling

        private void setInputFadeFactorValue()
        {
            // The port value is applied only when the port changes; the Scenelist setter does not
            // re-read it, so a value set while no list is linked stays unapplied until the port
            // changes again. The output then follows through the list's own PropertyChanged.
            if (Scenelist != null)
            {
                // A value that cannot be converted to double leaves the list's fade factor
                // untouched.
                var val = LumosTools.TryConvertToDouble(inputFadeFactor.Value);
                if (val.HasValue)
                    Scenelist.FadeFactor = val.Value;
            }
        }
        private void setInputIntensityValue()
        {
            if (Scenelist != null)
            {
                // Same conversion and null handling as the fade factor input.
                var val = LumosTools.TryConvertToDouble(inputIntensity.Value);
                if (val.HasValue)
                    Scenelist.Intensity = val.Value;
            }
        }
        private void setInputSpeedFactorValue()
        {
            if (Scenelist != null)
            {
                // Same conversion and null handling as the fade factor input.
                var val = LumosTools.TryConvertToDouble(inputSpeedFactor.Value);
                if (val.HasValue)
                    Scenelist.SpeedFactor = val.Value;
            }
        }

        #endregion

        #region ctor

        public ScenelistNode(GraphNodeID id)
                : base(id, SCENELIST_TYPE, KnownCategories.SCENELISTS)
        {
            // The manager is fetched once here; every list lookup and manager subscription goes
            // through sm.
            sm = SceneListManager.getInstance() as SceneListManager;
            Name = NAME;
        }

        protected override void OnAddedToGraph()
        {
            base.OnAddedToGraph();

            // The list is linked before manager events are subscribed, so later additions and
            // removals are judged against the link this call makes.
            setScenelistInternal();

            AssignEvents(register: true);
        }

        /// <summary>
        /// Drops only the manager subscriptions; the linked list and its handlers stay until
        /// DisposeHook clears Scenelist.
        /// </summary>
        protected override void OnRemovedFromGraph()
        {
            base.OnRemovedFromGraph();

            AssignEvents(register: false);
        }

        #endregion

        #region Port management
        void Scenelist_PropertyChanged(object sender, PropertyChangedEventArgs args)
        {
            // Properties not listed here are not refreshed by this handler. IsReleasing is
            // refreshed with State, which changes when a release ends.
            switch (args.PropertyName)
            {
                case nameof(Scenelist.Name):
                    if (setOutputName())
                        OnProcessRequested();
                    break;
                case nameof(Scenelist.Number):
                    if (setOutputNumber())
                        OnProcessRequested();
                    break;
                case nameof(Scenelist.Intensity):
                    if (setOutputIntensity())
                        OnProcessRequested();
                    break;
                case nameof(Scenelist.FadeFactor):
                    if (setOutputFadeFactor())
                        OnProcessRequested();
                    break;
                case nameof(Scenelist.SpeedFactor):
                    if (setOutputSpeedFactor())
                        OnProcessRequested();
                    break;
                case nameof(Scenelist.State):
                    // The single | evaluates both setters, so State and Is Releasing are both
                    // refreshed; with || a State change would skip the Is Releasing update.
                    if (setOutputState() | setOutputIsReleasing())
                        OnProcessRequested();
                    break;
                case nameof(Scenelist.Index):
                    if (setOutputCurrentCueIDIndex())
                        OnProcessRequested();
                    break;
                case nameof(Scenelist.NextIndex):
                    if (setOutputNextCueIDIndex())
                        OnProcessRequested();
                    break;
            }
        }

        /// <summary>
        /// Only a loaded node re-resolves its stored Cuelist value here; a new node is linked
        /// through OnAddedToGraph or a change of the Cuelist input.
        /// </summary>
        public override void InitAfterLoadOrCreate(bool load)
        {
            base.InitAfterLoadOrCreate(load);

            if (load)
                setScenelistInternal();
        }

        /// <summary>
        /// Each port is looked up by name and created only when missing, so a graph that already
        /// carries the ports keeps them. SingleOrDefault throws if two ports in one collection
        /// share a name.
        /// </summary>
        public override void AddDefaultPorts()
        {
            #region Port 1 - Inputs

            // An existing port named either Cuelist or Scenelist is reused; a new port is always
            // named Cuelist.
            inputScenelist = Inputs.SingleOrDefault(c => c.Name == "Cuelist" || c.Name == "Scenelist") ?? AddInputPort(name: "Cuelist");
            inputScenelist.ShortName = DummyT._("Cuelist");
            inputScenelist.DefaultParameterType = typeof(NameNumberIDValue);
            // A null value becomes the empty string, which GetSceneListByValue resolves to no
            // list.
            inputScenelist.Value = inputScenelist.Value ?? string.Empty;
            inputScenelist.InputValueChanged += (sender, value) =>
            {
                // A new Cuelist value relinks the node; processing is not requested here.
                setScenelistInternal();
            };

            #endregion

            #region Port 2 - Inputs

            inputGo = Inputs.SingleOrDefault(c => c.Name == "GO") ?? AddInputPort(name: "GO");
            inputGo.ShortName = DummyT._("GO");
            inputGo.DefaultParameterType = typeof(bool);
            inputGo.ShowAsParameter = false;
            inputGo.InputValueChanged += (o, value) =>
            {
                // The converted value goes through the Go setter, which decides whether this is a
                // rising edge.
                Go = ConvertToBoolResult(value);
            };

            #endregion

            #region Port 3 - Inputs

            inputGoBack = Inputs.SingleOrDefault(c => c.Name == "GO BACK") ?? AddInputPort(name: "GO BACK");
            inputGoBack.ShortName = DummyT._("GO BACK");
            inputGoBack.DefaultParameterType = typeof(bool);
            inputGoBack.ShowAsParameter = false;
            inputGoBack.InputValueChanged += (o, value) =>
            {
                GoBack = ConvertToBoolResult(value);
            };

            #endregion

            #region Port 4 - Inputs

            inputGoNext = Inputs.SingleOrDefault(c => c.Name == "GO NEXT") ?? AddInputPort(name: "GO NEXT");
            inputGoNext.ShortName = DummyT._("GO NEXT");
            inputGoNext.DefaultParameterType = typeof(int);
            inputGoNext.ShowAsParameter = false;
            inputGoNext.InputValueChanged += (o, value) =>
            {
                // The value is resolved against the currently linked list. When GetSceneByValue
                // returns null, GoNext becomes null, which calls nothing and re-arms the trigger.
                GoNext = SceneNode.GetSceneByValue(Scenelist, value)?.SceneIndex;
            };

            #endregion

            #region Port 5 - Inputs

            inputGoTo = Inputs.SingleOrDefault(c => c.Name == "GO TO") ?? AddInputPort(name: "GO TO");
            inputGoTo.ShortName = DummyT._("GO TO");
            inputGoTo.DefaultParameterType = typeof(int);
            inputGoTo.ShowAsParameter = false;
            inputGoTo.InputValueChanged += (o, value) =>
            {
                GoTo = SceneNode.GetSceneByValue(Scenelist, value)?.SceneIndex;
            };

            #endregion

            #region Port 6 - Inputs

            inputPlay = Inputs.SingleOrDefault(c => c.Name == "PLAY") ?? AddInputPort(name: "PLAY");
            inputPlay.ShortName = DummyT._("PLAY");
            inputPlay.DefaultParameterType = typeof(bool);
            inputPlay.ShowAsParameter = false;
            inputPlay.InputValueChanged += (o, value) =>
            {
                Play = ConvertToBoolResult(value);
            };

            #endregion

            #region Port 7 - Inputs

            inputPause = Inputs.SingleOrDefault(c => c.Name == "PAUSE") ?? AddInputPort(name: "PAUSE");
            inputPause.ShortName = DummyT._("PAUSE");
            inputPause.DefaultParameterType = typeof(bool);
            inputPause.ShowAsParameter = false;
            inputPause.InputValueChanged += (o, value) =>
            {
                Pause = ConvertToBoolResult(value);
            };

            #endregion

            #region Port 8 - Inputs

            inputStop = Inputs.SingleOrDefault(c => c.Name == "STOP") ?? AddInputPort(name: "STOP");
            inputStop.ShortName = DummyT._("STOP");
            inputStop.DefaultParameterType = typeof(bool);
            inputStop.ShowAsParameter = false;
            inputStop.InputValueChanged += (o, value) =>
            {
                Stop = ConvertToBoolResult(value);
            };

            #endregion

            #region Port 9 - Inputs

            inputLoad = Inputs.SingleOrDefault(c => c.Name == "LOAD") ?? AddInputPort(name: "LOAD");
            inputLoad.ShortName = DummyT._("LOAD");
            inputLoad.DefaultParameterType = typeof(int);
            inputLoad.ShowAsParameter = false;
            inputLoad.InputValueChanged += (o, value) =>
            {
                // Resolved like GO NEXT; an unresolved value clears the stored index without a
                // call.
                Load = SceneNode.GetSceneByValue(Scenelist, value)?.SceneIndex;
            };

            #endregion

            #region Port 10 - Inputs

            inputStomp = Inputs.SingleOrDefault(c => c.Name == "STOMP") ?? AddInputPort(name: "STOMP");
            inputStomp.ShortName = DummyT._("STOMP");
            inputStomp.DefaultParameterType = typeof(bool);
            inputStomp.ShowAsParameter = false;
            inputStomp.InputValueChanged += (o, value) =>
            {
                // Passed through on every change; the Stomp setter forwards both levels.
                Stomp = ConvertToBoolResult(value);
            };

            #endregion

            #region Port 11 - Inputs

            inputReset = Inputs.SingleOrDefault(c => c.Name == "RESET") ?? AddInputPort(name: "RESET");
            inputReset.ShortName = DummyT._("RESET");
            inputReset.DefaultParameterType = typeof(bool);
            inputReset.ShowAsParameter = false;
            inputReset.InputValueChanged += (o, value) =>
            {
                Reset = ConvertToBoolResult(value);
            };

            #endregion

            #region Port 12 - Inputs

            inputFadeFactor = Inputs.SingleOrDefault(c => c.Name == "Fade Factor") ?? AddInputPort(name: "Fade Factor");
            inputFadeFactor.ShortName = DummyT._("Fade Factor");
            inputFadeFactor.DefaultParameterType = typeof(double?);
            inputFadeFactor.InputValueChanged += (sender, value) =>
            {
                setInputFadeFactorValue();
            };

            #endregion

            #region Port 13 - Inputs

            inputIntensity = Inputs.SingleOrDefault(c => c.Name == "Intensity") ?? AddInputPort(name: "Intensity");
            inputIntensity.ShortName = DummyT._("Intensity");
            inputIntensity.DefaultParameterType = typeof(double?);
            inputIntensity.InputValueChanged += (sender, value) =>
            {
                setInputIntensityValue();
            };

            #endregion

            #region Port 14 - Inputs

            inputSpeedFactor = Inputs.SingleOrDefault(c => c.Name == "Speed Factor") ?? AddInputPort(name: "Speed Factor");
            inputSpeedFactor.ShortName = DummyT._("Speed Factor");
            inputSpeedFactor.DefaultParameterType = typeof(double?);
            inputSpeedFactor.InputValueChanged += (sender, value) =>
            {
                setInputSpeedFactorValue();
            };

            #endregion

            #region Port 1 - Outputs

            // Output ports use the same find-or-create rule; outputs named Fade Factor, Intensity
            // and Speed Factor sit in the Outputs collection, apart from the inputs of the same
            // names.
            outputName = Outputs.SingleOrDefault(c => c.Name == "Name") ?? AddOutputPort(name: "Name");
            outputName.ShortName = DummyT._("Name");

            #endregion

            #region Port 2 - Outputs

            outputID = Outputs.SingleOrDefault(c => c.Name == "ID") ?? AddOutputPort(name: "ID");
            outputID.ShortName = DummyT._("ID");

            #endregion

            #region Port 3 - Outputs

            outputNumber = Outputs.SingleOrDefault(c => c.Name == "Number") ?? AddOutputPort(name: "Number");
            outputNumber.ShortName = DummyT._("Number");

            #endregion

            #region Port 4 - Outputs

            outputState = Outputs.SingleOrDefault(c => c.Name == "State") ?? AddOutputPort(name: "State");
            outputState.ShortName = DummyT._("State");

            #endregion

            #region Port 5 - Outputs

            outputCurrentCueID = Outputs.SingleOrDefault(c => c.Name == "Current Cue ID") ?? AddOutputPort(name: "Current Cue ID");
            outputCurrentCueID.ShortName = DummyT._("Current Cue ID");

            #endregion

            #region Port 6 - Outputs

            outputNextCueID = Outputs.SingleOrDefault(c => c.Name == "Next Cue ID") ?? AddOutputPort(name: "Next Cue ID");
            outputNextCueID.ShortName = DummyT._("Next Cue ID");

            #endregion

            #region Port 7 - Outputs

            outputCueCount = Outputs.SingleOrDefault(c => c.Name == "Cue Count") ?? AddOutputPort(name: "Cue Count");
            outputCueCount.ShortName = DummyT._("Cue Count");

            #endregion

            #region Port 8 - Outputs

            outputIsReleasing = Outputs.SingleOrDefault(c => c.Name == "Is Releasing") ?? AddOutputPort(name: "Is Releasing");
            outputIsReleasing.ShortName = DummyT._("Is Releasing");

            #endregion

            #region Port 9 - Outputs

            outputFadeFactor = Outputs.SingleOrDefault(c => c.Name == "Fade Factor") ?? AddOutputPort(name: "Fade Factor");
            outputFadeFactor.ShortName = DummyT._("Fade Factor");

            #endregion

            #region Port 10 - Outputs

            outputIntensity = Outputs.SingleOrDefault(c => c.Name == "Intensity") ?? AddOutputPort(name: "Intensity");
            outputIntensity.ShortName = DummyT._("Intensity");

            #endregion

            #region Port 11 - Outputs

            outputSpeedFactor = Outputs.SingleOrDefault(c => c.Name == "Speed Factor") ?? AddOutputPort(name: "Speed Factor");
            outputSpeedFactor.ShortName = DummyT._("Speed Factor");

            #endregion
        }
        #endregion

        #region Business logic

        private void setScenelistInternal()
        {
            try
            {
                // An exception from the lookup is logged and swallowed, and the assignment is
                // skipped, so the previous link stays.
                Scenelist = GetSceneListByValue(inputScenelist?.Value);
            }
            catch (Exception ex)
            {
                log.Error(string.Empty, ex);
            }
        }

        /// <summary>
        /// Tries the value as a list number, then as an ID, then as a name, and returns the first
        /// hit.
        /// </summary>
        public ISceneList GetSceneListByValue(object value)
        {
            string val = value == null ? string.Empty : value.ToString();

            if (!string.IsNullOrWhiteSpace(val))
            {
                // A value like "3" is tried as list number 3 first; if no list has that number it
                // falls through to ID and then name, so a list whose ID or name is "3" can still
                // match.
                var num = LumosTools.TryConvertToUInt32(val);
                if (num.HasValue)
                {
                    var byNumber = sm.GetSceneListByNumber(num.Value);
                    if (byNumber != null)
                        return byNumber;
                }

                var byId = sm.GetSceneListByID(val);
                if (byId != null)
                    return byId;

                // When several lists share a name, the first one in the manager's collection wins.
                var byName = sm.SceneLists.FirstOrDefault(c => LumosTools.EqualsIgnoreCase(val, c.Name, true));
                return byName;
            }

            // Null, empty or whitespace input links no list.
            return null;
        }
        #endregion

        #region Dispose

        protected override void DisposeHook()
        {
            base.DisposeHook();

            // Manager handlers are detached before the link is cleared, so no manager event can
            // relink the node during teardown.
            AssignEvents(false);

            // cleanup
            Scenelist = null;
        }
        #endregion

        #region Event handling

        /// <summary>
        /// Always removes first, so repeated registration leaves one subscription per handler. New
        /// delegate instances compare equal to earlier ones with the same target and method, so the
        /// removal finds them.
        /// </summary>
        private void AssignEvents(bool register)
        {
            sm.SceneListChanged -= new LumosMessageEvent(SceneListChanged);
            sm.SceneListAdded -= new EventHandler<SceneListEventArgs>(OnSceneListAdded);
            sm.SceneListRemoved -= new EventHandler<SceneListEventArgs>(OnSceneListRemoved);

            if (register)
            {
                sm.SceneListChanged += new LumosMessageEvent(SceneListChanged);
                sm.SceneListAdded += new EventHandler<SceneListEventArgs>(OnSceneListAdded);
                sm.SceneListRemoved += new EventHandler<SceneListEventArgs>(OnSceneListRemoved);
            }
        }

        private void SceneListChanged(IMessage message)
        {
            // Messages of any other type are ignored.
            var smess = message as ScenelistChangedMessage;
            if (smess == null)
                return;

            // These change types do not request processing here. IsReleasing and Intensity reach
            // the outputs through other paths: Intensity through the PropertyChanged switch,
            // IsReleasing through the list's fade changes and State.
            if (smess.Type == ScenelistChangedMessage.EChangeType.Mute ||
                smess.Type == ScenelistChangedMessage.EChangeType.IsReleasing ||
                smess.Type == ScenelistChangedMessage.EChangeType.Intensity)
                return;

            // A handler still reached after disposal detaches itself instead of processing. Other
            // change types request processing without checking which list the message concerns.
            if (IsDisposed)
                AssignEvents(false);
            else
                OnProcessRequested();
        }

        private void OnSceneListAdded(object sender, SceneListEventArgs e)
        {
            // After disposal the handler detaches itself, as in SceneListChanged.
            if (IsDisposed)
                AssignEvents(false);
            else if (Scenelist == null)
            {
                // Only an unlinked node retries resolution: a Cuelist input naming a list that did
                // not exist yet links once that list is added. A linked node never switches to the
                // new list.
                setScenelistInternal();

                if (Scenelist != null)
                    OnProcessRequested();
            }
        }

        private void OnSceneListRemoved(object sender, SceneListEventArgs e)
        {
            if (IsDisposed)
                AssignEvents(false);
            else
            {
                if (Scenelist == null)
                    return;

                // Removals of other lists are ignored; unlinking clears every output, and
                // processing is then requested.
                if (object.Equals(Scenelist, e.SceneList))
                {
                    Scenelist = null;
                    OnProcessRequested();
                }
            }
        }

        #endregion
    }
}
