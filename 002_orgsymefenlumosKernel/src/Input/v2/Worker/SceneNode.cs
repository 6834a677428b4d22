/*
 * Resolves a cue list and a cue from two input ports and publishes the cue's properties and live
 * fade progress on output ports of a graph node. When an input changes, setScenelistInternal looks
 * up the list through the shared SceneListManager. It then resolves the cue inside that list with
 * GetSceneByValue. The Scenelist and Scene setters move event subscriptions to the new objects,
 * and the Scene setter refreshes every output. Later property changes and fade messages update
 * only the affected outputs, and a process request is raised only when a value actually changed.
 * The output port fields must be assigned by AddDefaultPorts before Scene is set, because the
 * output setters dereference them without null checks.
 */
using System;
using System.Linq;
using LumosLIB.Kernel.Log;
using org.symefen.lumos.Kernel.Scene;
using org.symefen.lumos.Kernel.Project;
using org.symefen.lumos.Kernel.SceneList;
using LumosLIB.Tools;
using LumosLIB.Tools.I18n;
using org.symefen.lumos.Kernel.Messaging.Message;
using org.symefen.lumos.Kernel.Naming;
using org.symefen.lumos.Kernel.Messaging;
using LumosLIB.Kernel;
using org.symefen.lumos.Kernel.Input.v2.InputClass;

namespace org.symefen.lumos.Kernel.Input.v2.Worker
{
    public class SceneNode : AbstractNode, IWrapperGraphNode, IParameterable<GraphNodeParameter>
    {
        private static readonly ILumosLog log = LumosLogger.getInstance(typeof(SceneNode));
        public static readonly string NAME = DummyT._("Cue");
        /// <summary>
        /// SCENE_TYPE is the type key passed to the base constructor; NAME becomes the node's
        /// display Name.
        /// </summary>
        public static readonly string SCENE_TYPE = "__Scene";
        /// <summary>
        /// Scene list manager singleton taken in the constructor, used for list lookups and for the
        /// list added, removed and changed events.
        /// </summary>
        private SceneListManager sm = null;

        private IGraphNodeOutputPort outputID;
        private IGraphNodeOutputPort outputName;
        private IGraphNodeOutputPort outputNumber;
        private IGraphNodeOutputPort outputIndex;
        private IGraphNodeOutputPort outputFadePercent;
        private IGraphNodeOutputPort outputFadeFormated;
        private IGraphNodeOutputPort outputEnabled;
        private IGraphNodeOutputPort outputTrigger;
        private IGraphNodeOutputPort outputTriggerValue;
        private IGraphNodeOutputPort outputAutoprepare;
        private IGraphNodeOutputPort outputComment;
        private IGraphNodeOutputPort outputTakeFades;
        private IGraphNodeOutputPort outputDelayTime;
        private IGraphNodeOutputPort outputDelayTimeLeft;
        private IGraphNodeOutputPort outputDuration;
        private IGraphNodeOutputPort outputDurationLeft;
        private IGraphNodeOutputPort outputFadeStart;
        private IGraphNodeOutputPort outputFadeTime;
        private IGraphNodeOutputPort outputFadeTimeLeft;

        private IGraphNodeInputPort inputScenelist = null;
        private IGraphNodeInputPort inputScene = null;

        /// <summary>
        /// Reads inputScene, which is only assigned in AddDefaultPorts.
        /// </summary>
        public string MemberInputName {
            get {
                return this.inputScene.Name;
            }
        }

        /// <summary>
        /// Null when the cue input holds no value, otherwise its string form.
        /// </summary>
        public string MemberInputValue {
            get {
                return (this.inputScene.Value?.ToString());
            }
        }

        /// <summary>
        /// Last fade message accepted for the current cue; null until one arrives after the cue was
        /// set.
        /// </summary>
        private FadeChangedMessage fadeChangedMessage;

        /// <summary>
        /// Accepts a message only if it names the same list ID and the same scene index as the
        /// current cue. With no cue, Scene?.SceneIndex is null, which never equals the message's
        /// index, so the message is dropped.
        /// </summary>
        private void Scenelist_FadeChanged(IMessage message) {
            if(message is FadeChangedMessage) {
                FadeChangedMessage fcm = (FadeChangedMessage)message;
                if (string.Equals(fcm.SceneListID, ((IGUISceneList)Scenelist).ID) && this.Scene?.SceneIndex == fcm.SceneIndex) {
                    this.FadeChangedMessage = fcm;
                }
            }
        }

        private FadeChangedMessage FadeChangedMessage {
            get {
                return fadeChangedMessage;
            }
            // Same reference is ignored. For a non-null message the five fade outputs are
            // refreshed, using |= so every setter runs and a single process request follows.
            // Assigning null here leaves those outputs as they are.
            set {
                if (fadeChangedMessage == value) return;
                fadeChangedMessage = value;
                //Values
                bool changed = false;
                if (fadeChangedMessage != null) {
                    changed |= setOutputFadePercent();
                    changed |= setOutputFadeFormated();
                    changed |= setOutputDelayTimeLeft();
                    changed |= setOutputDurationLeft();
                    changed |= setOutputFadeTimeLeft();
                }
                if (changed) OnProcessRequested();
            }
        }

        private ISceneList _scenelist;

        private ISceneList Scenelist {
            get {
                return _scenelist;
            }
            // The reference check keeps handlers from being attached twice. The old list's
            // FadeChanged and SceneChanged handlers are removed before the new list's are added.
            // Scene is not reset here; setScenelistInternal resolves it afterwards.
            set {
                if (ReferenceEquals(_scenelist, value)) return;
                if (_scenelist != null) {
                    _scenelist.FadeChanged -= Scenelist_FadeChanged;
                    _scenelist.SceneChanged -= SceneChanged;
                }
                _scenelist = value;
                if (_scenelist != null) {
                    _scenelist.FadeChanged += Scenelist_FadeChanged;
                    _scenelist.SceneChanged += SceneChanged;
                }
            }
        }

        private IScene _scene;

        private IScene Scene {
            get {
                return _scene;
            }
            // Moves the PropertyChanged handler to the new cue and republishes every output. With
            // a null cue, each ?. chain yields null, so all outputs become null. No process
            // request is raised here; the setters' return values are ignored.
            set {
                if (ReferenceEquals(_scene, value)) return;
                if (_scene != null) {
                    ((ILookupable)_scene).PropertyChanged -= Scene_PropertyChanged;
                }
                _scene = value;
                if (_scene != null) {
                    ((ILookupable)_scene).PropertyChanged += Scene_PropertyChanged;
                }
                // The old cue's fade info is dropped through the field, not the property, so the
                // five fade setters below publish null without triggering processing.
                this.fadeChangedMessage = null;
                setOutputFadePercent();
                setOutputFadeFormated();
                setOutputDelayTimeLeft();
                setOutputDurationLeft();
                setOutputFadeTimeLeft();
                // ID is written without a comparison, unlike the other outputs.
                this.outputID.Value = ((IGUIEntryContainer)this.Scene)?.ID;
                setOutputName();
                setOutputNumber();
                setOutputIndex();
                setOutputEnabled();
                setOutputTrigger();
                setOutputAutoprepare();
                setOutputComment();
                setOutputTakeFades();
                setOutputDelayTime();
                setOutputDuration();
                setOutputFadeStart();
                setOutputFadeTime();
            }
        }

        /// <summary>
        /// Each output setter follows one pattern: compare with object.Equals, write only on a
        /// difference, and return true if the value changed so callers can decide whether to
        /// request processing.
        /// </summary>
        private bool setOutputName() {
            if (object.Equals(this.outputName.Value, ((IGUIEntryContainer)this.Scene)?.Name)) return false;
            this.outputName.Value = ((IGUIEntryContainer)this.Scene)?.Name;
            return true;
        }

        private bool setOutputNumber() {
            // The number is published as text; null when there is no cue.
            string value = ((IGUIScene)this.Scene)?.GUINumber.ToString();
            if (object.Equals(this.outputNumber.Value, value)) return false;
            this.outputNumber.Value = value;
            return true;
        }

        private bool setOutputIndex() {
            if (object.Equals(this.outputIndex.Value, this.Scene?.SceneIndex)) return false;
            this.outputIndex.Value = this.Scene?.SceneIndex;
            return true;
        }

        private bool setOutputEnabled() {
            if (object.Equals(this.outputEnabled.Value, ((IGUIScene)this.Scene)?.GUISceneEnabled)) return false;
            this.outputEnabled.Value = ((IGUIScene)this.Scene)?.GUISceneEnabled;
            return true;
        }

        /// <summary>
        /// Trigger and its value are written together and count as unchanged only if both match. If
        /// only the value goes from 5 to 7, both outputs are rewritten and the method returns true.
        /// </summary>
        private bool setOutputTrigger() {
            if (object.Equals(this.outputTrigger.Value, ((IGUIScene)this.Scene)?.GUITriggerValue.Trigger) && 
                 object.Equals(this.outputTriggerValue.Value, ((IGUIScene)this.Scene)?.GUITriggerValue.Value)) return false;
            this.outputTrigger.Value = ((IGUIScene)this.Scene)?.GUITriggerValue.Trigger;
            this.outputTriggerValue.Value = ((IGUIScene)this.Scene)?.GUITriggerValue.Value;
            return true;
        }

        private bool setOutputAutoprepare() {
            if (object.Equals(this.outputAutoprepare.Value, ((IGUIScene)this.Scene)?.GUIAutoprepareEnabled)) return false;
            this.outputAutoprepare.Value = ((IGUIScene)this.Scene)?.GUIAutoprepareEnabled;
            return true;
        }

        private bool setOutputComment() {
            if (object.Equals(this.outputComment.Value, ((IGUIScene)this.Scene)?.GUIComment)) return false;
            this.outputComment.Value = ((IGUIScene)this.Scene)?.GUIComment;
            return true;
        }

        private bool setOutputTakeFades() {
            if (object.Equals(this.outputTakeFades.Value, ((IGUIScene)this.Scene)?.TakeFades)) return false;
            this.outputTakeFades.Value = ((IGUIScene)this.Scene)?.TakeFades;
            return true;
        }

        /// <summary>
        /// The timing values are read through IEntryContainer, whereas the GUI values above are
        /// read through IGUIScene.
        /// </summary>
        private bool setOutputDelayTime() {
            if (object.Equals(this.outputDelayTime.Value, ((IEntryContainer)this.Scene)?.SceneDelayTime)) return false;
            this.outputDelayTime.Value = ((IEntryContainer)this.Scene)?.SceneDelayTime;
            return true;
        }

        private bool setOutputDuration() {
            if (object.Equals(this.outputDuration.Value, ((IEntryContainer)this.Scene)?.SceneDuration)) return false;
            this.outputDuration.Value = ((IEntryContainer)this.Scene)?.SceneDuration;
            return true;
        }

        private bool setOutputFadeStart() {
            if (object.Equals(this.outputFadeStart.Value, ((IEntryContainer)this.Scene)?.SceneFadeStart)) return false;
            this.outputFadeStart.Value = ((IEntryContainer)this.Scene)?.SceneFadeStart;
            return true;
        }

        private bool setOutputFadeTime() {
            if (object.Equals(this.outputFadeTime.Value, ((IEntryContainer)this.Scene)?.SceneFadeTime)) return false;
            this.outputFadeTime.Value = ((IEntryContainer)this.Scene)?.SceneFadeTime;
            return true;
        }


        /// <summary>
        /// These five fade outputs come from the last fade message, not from the cue, so they are
        /// null while no message is held.
        /// </summary>
        private bool setOutputFadePercent() {
            if (object.Equals(this.outputFadePercent.Value, this.fadeChangedMessage?.FadePercent)) return false;
            this.outputFadePercent.Value = this.fadeChangedMessage?.FadePercent;
            return true;
        }

        private bool setOutputFadeFormated() {
            if (object.Equals(this.outputFadeFormated.Value, this.fadeChangedMessage?.FadeValueFormated)) return false;
            this.outputFadeFormated.Value = this.fadeChangedMessage?.FadeValueFormated;
            return true;
        }

        private bool setOutputDelayTimeLeft() {
            if (object.Equals(this.outputDelayTimeLeft.Value, this.fadeChangedMessage?.DelayTimeLeft)) return false;
            this.outputDelayTimeLeft.Value = this.fadeChangedMessage?.DelayTimeLeft;
            return true;
        }

        private bool setOutputDurationLeft() {
            if (object.Equals(this.outputDurationLeft.Value, this.fadeChangedMessage?.SceneDurationLeft)) return false;
            this.outputDurationLeft.Value = this.fadeChangedMessage?.SceneDurationLeft;
            return true;
        }

        private bool setOutputFadeTimeLeft() {
            if (object.Equals(this.outputFadeTimeLeft.Value, this.fadeChangedMessage?.FadeTimeLeft)) return false;
            this.outputFadeTimeLeft.Value = this.fadeChangedMessage?.FadeTimeLeft;
            return true;
        }

        /// <summary>
        /// Takes the manager singleton, cast to its concrete type, and sets the display name.
        /// </summary>
        public SceneNode(GraphNodeID id)
            : base(id, SCENE_TYPE, KnownCategories.SCENELISTS) {
            this.sm = (SceneListManager)SceneListManager.getInstance();
            this.Name = NAME;
        }

        /// <summary>
        /// Resolves the list and the cue before subscribing to manager events. setScenelistInternal
        /// already resolves the cue, so the next call repeats that against the same list.
        /// </summary>
        protected override void OnAddedToGraph() {
            base.OnAddedToGraph();
            setScenelistInternal();
            setSceneInternal();
            AssignEvents(true);
        }

        /// <summary>
        /// Only manager events are detached here; list and cue handlers stay attached until
        /// DisposeHook clears Scenelist and Scene.
        /// </summary>
        protected override void OnRemovedFromGraph() {
            base.OnRemovedFromGraph();
            AssignEvents(false);
        }

        /// <summary>
        /// Both name variants, such as "Number" and "GUINumber", map to the same output. "GUIDelay"
        /// refreshes delay, duration and fade start; "GUIFade" refreshes fade time and duration.
        /// Unknown names are ignored.
        /// </summary>
        private void Scene_PropertyChanged(object sender, PropertyChangedEventArgs args) {
            switch (args.PropertyName) {
                case "Name":
                    if (setOutputName()) OnProcessRequested();
                    break;
                case "Number":
                case "GUINumber":
                    if (setOutputNumber()) OnProcessRequested();
                    break;
                case "Index":
                case "SceneIndex":
                    if (setOutputIndex()) OnProcessRequested();
                    break;
                case "GUITriggerValue":
                    if(setOutputTrigger()) OnProcessRequested();
                    break;
                case "GUISceneEnabled":
                    if (setOutputEnabled()) OnProcessRequested();
                    break;
                case "GUIAutoprepareEnabled":
                    if (setOutputAutoprepare()) OnProcessRequested();
                    break;
                case "GUIComment":
                    if (setOutputComment()) OnProcessRequested();
                    break;
                case "TakeFades":
                    if (setOutputTakeFades()) OnProcessRequested();
                    break;
                case "GUIDelay":
                    bool delay = false;
                    delay |= setOutputDelayTime();
                    delay |= setOutputDuration();
                    delay |= setOutputFadeStart();
                    if (delay) OnProcessRequested();
                    break;
                case "GUIFade":
                    bool fade = false;
                    fade |= setOutputFadeTime();
                    fade |= setOutputDuration();
                    if (fade) OnProcessRequested();
                    break;
            }
        }

        /// <summary>
        /// On load, the ports already hold saved values, so the list and cue are resolved from
        /// them; a newly created node resolves nothing here.
        /// </summary>
        public override void InitAfterLoadOrCreate(bool load) {
            base.InitAfterLoadOrCreate(load);
            if (load) {
                setScenelistInternal();
                setSceneInternal();
            }
        }

        /// <summary>
        /// Each port is reused if one with the given name already exists, otherwise it is created.
        /// The inputs also match ports named "Scenelist" and "Scene". SingleOrDefault throws if two
        /// ports match one name. The Name strings are the lookup keys, so changing one stops
        /// existing ports from being found; ShortName is the separate display text.
        /// </summary>
        public override void AddDefaultPorts() {
            this.inputScenelist = this.Inputs.SingleOrDefault(c => c.Name == "Cuelist" || c.Name == "Scenelist") ?? this.AddInputPort(null, "Cuelist");
            inputScenelist.ShortName = DummyT._("Cuelist");
            inputScenelist.DefaultParameterType = typeof(NameNumberIDValue);
            // A null input value is replaced by an empty string, which both lookups treat as no
            // selection.
            inputScenelist.Value = inputScenelist.Value ?? string.Empty;
            // A list change re-resolves the list and then the cue inside it.
            inputScenelist.InputValueChanged += (sender, value) => { setScenelistInternal(); };
            this.inputScene = this.Inputs.SingleOrDefault(c => c.Name == "Cue" || c.Name == "Scene") ?? this.AddInputPort(null, "Cue");
            inputScene.ShortName = DummyT._("Cue");
            inputScene.DefaultParameterType = typeof(NameNumberIDValue);
            inputScene.Value = inputScene.Value ?? string.Empty;
            // A cue change re-resolves only the cue, within the current list.
            inputScene.InputValueChanged += (sender, value) => { setSceneInternal(); };
            this.outputName = this.Outputs.SingleOrDefault(c => c.Name == "Name") ?? this.AddOutputPort(null, "Name");
            outputName.ShortName = DummyT._("Name");
            this.outputID = this.Outputs.SingleOrDefault(c => c.Name == "ID") ?? this.AddOutputPort(null, "ID");
            outputID.ShortName = DummyT._("ID");
            this.outputNumber = this.Outputs.SingleOrDefault(c => c.Name == "Number") ?? this.AddOutputPort(null, "Number");
            outputNumber.ShortName = DummyT._("Number");
            this.outputIndex = this.Outputs.SingleOrDefault(c => c.Name == "Index") ?? this.AddOutputPort(null, "Index");
            outputIndex.ShortName = DummyT._("Index");
            this.outputFadePercent = this.Outputs.SingleOrDefault(c => c.Name == "Fade Percent") ?? this.AddOutputPort(null, "Fade Percent");
            outputFadePercent.ShortName = DummyT._("Fade Percent");
            this.outputFadeFormated = this.Outputs.SingleOrDefault(c => c.Name == "Fade Formatted") ?? this.AddOutputPort(null, "Fade Formatted");
            outputFadeFormated.ShortName = DummyT._("Fade Formatted");
            this.outputEnabled = this.Outputs.SingleOrDefault(c => c.Name == "Enabled") ?? this.AddOutputPort(null, "Enabled");
            outputEnabled.ShortName = DummyT._("Enabled");
            this.outputTrigger = this.Outputs.SingleOrDefault(c => c.Name == "Trigger") ?? this.AddOutputPort(null, "Trigger");
            outputTrigger.ShortName = DummyT._("Trigger");
            this.outputTriggerValue = this.Outputs.SingleOrDefault(c => c.Name == "Trigger Value") ?? this.AddOutputPort(null, "Trigger Value");
            outputTriggerValue.ShortName = DummyT._("Trigger Value");
            this.outputAutoprepare = this.Outputs.SingleOrDefault(c => c.Name == "Autoprepare") ?? this.AddOutputPort(null, "Autoprepare");
            outputAutoprepare.ShortName = DummyT._("Autoprepare");
            this.outputComment = this.Outputs.SingleOrDefault(c => c.Name == "Comment") ?? this.AddOutputPort(null, "Comment");
            outputComment.ShortName = DummyT._("Comment");
            this.outputTakeFades = this.Outputs.SingleOrDefault(c => c.Name == "TakeFades") ?? this.AddOutputPort(null, "TakeFades");
            outputTakeFades.ShortName = DummyT._("Take Fades");
            this.outputDelayTime = this.Outputs.SingleOrDefault(c => c.Name == "DelayTime") ?? this.AddOutputPort(null, "DelayTime");
            outputDelayTime.ShortName = DummyT._("Delay Time");
            // The timing outputs and their remaining-time counterparts are hidden by default.
            outputDelayTime.IsDefaultHidden = true;
            this.outputDelayTimeLeft = this.Outputs.SingleOrDefault(c => c.Name == "DelayTime Left") ?? this.AddOutputPort(null, "DelayTime Left");
            outputDelayTimeLeft.ShortName = DummyT._("Delay Time Left");
            outputDelayTimeLeft.IsDefaultHidden = true;
            this.outputDuration = this.Outputs.SingleOrDefault(c => c.Name == "Duration") ?? this.AddOutputPort(null, "Duration");
            outputDuration.ShortName = DummyT._("Duration");
            outputDuration.IsDefaultHidden = true;
            this.outputDurationLeft = this.Outputs.SingleOrDefault(c => c.Name == "Duration Left") ?? this.AddOutputPort(null, "Duration Left");
            outputDurationLeft.ShortName = DummyT._("Duration Left");
            outputDurationLeft.IsDefaultHidden = true;
            this.outputFadeStart = this.Outputs.SingleOrDefault(c => c.Name == "FadeStart") ?? this.AddOutputPort(null, "FadeStart");
            outputFadeStart.ShortName = DummyT._("Fade Start");
            outputFadeStart.IsDefaultHidden = true;
            this.outputFadeTime = this.Outputs.SingleOrDefault(c => c.Name == "FadeTime") ?? this.AddOutputPort(null, "FadeTime");
            outputFadeTime.ShortName = DummyT._("Fade Time");
            outputFadeTime.IsDefaultHidden = true;
            this.outputFadeTimeLeft = this.Outputs.SingleOrDefault(c => c.Name == "FadeTime Left") ?? this.AddOutputPort(null, "FadeTime Left");
            outputFadeTimeLeft.ShortName = DummyT._("Fade Time Left");
            outputFadeTimeLeft.IsDefaultHidden = true;
        }

        /// <summary>
        /// Exceptions are logged, not rethrown. If the lookup throws, Scenelist keeps its previous
        /// value.
        /// </summary>
        private void setScenelistInternal() {
            try {
                Scenelist = GetSceneListByValue(this.inputScenelist?.Value);
                setSceneInternal();
            } catch(Exception ex) {
                log.Error(string.Empty, ex);
            }
        }

        /// <summary>
        /// Lookup order is number, then ID, then case-insensitive name. For "3": a list numbered 3
        /// is returned if one exists; otherwise a list with ID "3"; otherwise the first list named
        /// "3". Null, empty or whitespace input gives null.
        /// </summary>
        public ISceneList GetSceneListByValue(object value) {
            string val = value == null ? string.Empty : value.ToString();
            if (!string.IsNullOrWhiteSpace(val)) {
                uint? numberIn = val.TryConvertToUInt32();
                if (numberIn != null) {
                    ISceneList sl = this.sm.GetSceneListByNumber((uint)numberIn);
                    if (sl != null) return sl;
                }
                // val is already a string, so the as cast passes it unchanged.
                ISceneList list = this.sm.GetSceneListByID(val as string);
                if (list != null) return list;
                list = this.sm.SceneLists.FirstOrDefault(c => val.EqualsIgnoreCase(((IGUISceneList)c).Name, true));
                return list;
            }
            return null;
        }

        /// <summary>
        /// Resolves against whatever list is current. A null list yields a null cue, which nulls
        /// all outputs.
        /// </summary>
        private void setSceneInternal() {
            try {
                this.Scene = GetSceneByValue(Scenelist, this.inputScene?.Value);
            } catch (Exception ex) {
                log.Error(string.Empty, ex);
            }
        }

        /// <summary>
        /// Returns null without a list. An integer value is first tried with the list's int
        /// indexer. If that gives null, the text is matched against each cue's GUINumber, then its
        /// ID, then its name, all case-insensitively.
        /// </summary>
        public static IScene GetSceneByValue(ISceneList sl, object value) {
            if (sl == null) return null;
            int? numberIn = value.TryConvertToInt32();
            if (numberIn != null) {
                IScene scene = sl[(int)numberIn];
                if (scene != null) return scene;
            }
            string val = value == null ? string.Empty : value.ToString();
            if (!string.IsNullOrWhiteSpace(val)) {
                IScene sceneByID = null;
                IScene sceneByName = null;
                foreach (IScene sc in sl.Scenes) {
                    // A GUINumber match returns at once, even if an earlier cue already matched by
                    // ID or name.
                    if (((IGUIScene)sc).GUINumber.ToString().EqualsIgnoreCase(val, true)) return sc;
                    // Once a cue matches by ID, later cues are checked only by GUINumber. An ID
                    // match therefore outranks a name match, and the first match of each kind is
                    // kept.
                    if (sceneByID == null) {
                        if (((IGUIEntryContainer)sc).ID.EqualsIgnoreCase(val, true)) sceneByID = sc;
                        else if (sceneByName == null && ((IGUIEntryContainer)sc).Name.EqualsIgnoreCase(val, true)) sceneByName = sc;
                    }
                }
                return sceneByID ?? sceneByName;
            }
            return null;
        }

        /// <summary>
        /// Detaches manager events, then clears the list and cue through their setters, which
        /// remove the remaining handlers and null every output.
        /// </summary>
        protected override void DisposeHook() {
            base.DisposeHook();
            AssignEvents(false);
            Scenelist = null;
            this.Scene = null;
        }

        /// <summary>
        /// Handlers are always removed first, so repeated registration never stacks them; passing
        /// false only removes them.
        /// </summary>
        private void AssignEvents(bool register) {
            this.sm.SceneListChanged -= this.SceneListChanged;
            this.sm.SceneListAdded -= this.OnSceneListAdded;
            this.sm.SceneListRemoved -= this.OnSceneListRemoved;
            if (register) {
                this.sm.SceneListChanged += this.SceneListChanged;
                this.sm.SceneListAdded += this.OnSceneListAdded;
                this.sm.SceneListRemoved += this.OnSceneListRemoved;
            }
        }

        /// <summary>
        /// Any scene change in the current list requests processing, whichever cue changed. A
        /// disposed node detaches instead.
        /// </summary>
        private void SceneChanged(IMessage message) {
            SceneChangedMessage msgScene = message as SceneChangedMessage;
            if (msgScene == null) return;
            if (this.IsDisposed) {
                AssignEvents(false);
            } else this.OnProcessRequested();
        }

        /// <summary>
        /// Name, number and property changes of a list are ignored; other change types request
        /// processing without re-resolving the list.
        /// </summary>
        private void SceneListChanged(IMessage message) {
            ScenelistChangedMessage msgSceneList = message as ScenelistChangedMessage;
            if (msgSceneList == null) return;
            if (msgSceneList.Type == ScenelistChangedMessage.EChangeType.NAME_CHANGED || msgSceneList.Type == ScenelistChangedMessage.EChangeType.NUMBER_CHANGED
                || msgSceneList.Type == ScenelistChangedMessage.EChangeType.PROPERTY_CHANGED) return;
            if (this.IsDisposed) {
                AssignEvents(false);
            } else this.OnProcessRequested();
        }

        /// <summary>
        /// Retries resolution only while no list is resolved, since the added list may be the one
        /// the input names.
        /// </summary>
        private void OnSceneListAdded(object sender, SceneListEventArgs e) {
            if (this.IsDisposed) {
                AssignEvents(false);
            } else if (this.Scenelist == null) {
                setScenelistInternal();
                setSceneInternal();
                OnProcessRequested();
            }
        }

        /// <summary>
        /// Acts only when the removed list is the current one: it clears list and cue, which nulls
        /// the outputs, then requests processing.
        /// </summary>
        private void OnSceneListRemoved(object sender, SceneListEventArgs e) {
            if (this.IsDisposed) {
                AssignEvents(false);
            } else {
                if (this.Scenelist == null) return;
                if (object.Equals(this.Scenelist, e.SceneList)) {
                    this.Scenelist = null;
                    this.Scene = null;
                    OnProcessRequested();
                }
            }
        }
    }
}
