/*
 * Binds a graph node to one timecode held by TimecodeManager and exposes it on the graph. The
 * "Timecode" input value selects the timecode. Seven output ports mirror its ID, name, number,
 * state, duration, elapsed time and recording flag. True values on the PLAY, BREAK, STOP, RECORD
 * and CLEAR inputs become calls on the bound timecode. The private Timecode property is the hub:
 * it moves the PropertyChanged subscription from the old timecode to the new one and rewrites
 * every output. The binding is resolved again when the node joins a graph, after a load, when the
 * selector input changes, and when the manager reports a timecode added or removed.
 */
using LumosLIB.Kernel.Log;
using LumosLIB.Tools;
using LumosLIB.Tools.I18n;
using org.symefen.lumos.Kernel.Messaging.Message;
using org.symefen.lumos.Kernel.Timecode;
using System;
using System.Collections.Generic;
using System.Linq;
using static LumosLIB.Kernel.Log.LumosLogger;
using static org.symefen.lumos.Kernel.Input.v2.KnownCategories;
using static org.symefen.lumos.Kernel.Timecode.TimecodeManager;

namespace org.symefen.lumos.Kernel.Input.v2.Worker {

    /// <summary>
    /// Graph node with a fixed set of input and output ports that also reports its selector port
    /// through the wrapper interface via MemberInputName and MemberInputValue.
    /// </summary>
    class TimecodeNode : AbstractNode, InputClass.IWrapperGraphNode, IGraphNode {
        public static readonly string NAME = DummyT._("Timecode");
        /// <summary>
        /// Type key handed to the base constructor together with the TIMECODES category.
        /// </summary>
        public static readonly String TIMECODE_TYPE = "__Timecode";

        private IGraphNodeOutputPort outputID;
        private IGraphNodeOutputPort outputName;
        private IGraphNodeOutputPort outputNumber;
        private IGraphNodeOutputPort outputState;
        private IGraphNodeOutputPort outputDuration;
        private IGraphNodeOutputPort outputTimeElapsed;
        private IGraphNodeOutputPort outputIsRecording;

        private IGraphNodeInputPort inputTimecode;
        private IGraphNodeInputPort inputPlay;
        private IGraphNodeInputPort inputBreak;
        private IGraphNodeInputPort inputStop;
        private IGraphNodeInputPort inputRecord;
        private IGraphNodeInputPort inputClear;
        /// <summary>
        /// Stays false until the ENABLE_CLEAR node parameter is set, so by default the CLEAR port
        /// ignores every trigger.
        /// </summary>
        private bool enableClearPort = false;
        private const String ENABLE_CLEAR = "Enable CLEAR Port";

        private static readonly ILumosLog log = LumosLogger.getInstance(typeof(TimecodeNode));

        /// <summary>
        /// Backing field read by the setOutput methods; assign through the Timecode property so
        /// event subscriptions and outputs stay in step.
        /// </summary>
        private ITimecode timecode;

        public TimecodeNode(GraphNodeID id) : base(id, TIMECODE_TYPE, KnownCategories.TIMECODES) {
            this.Name = NAME;
        }

        /// <summary>
        /// The timecode is resolved before the manager subscription, so the outputs already hold
        /// values when manager events start arriving.
        /// </summary>
        protected override void OnAddedToGraph() {
            base.OnAddedToGraph();

            setTimecodeInternal();
            this.AssignEvents(true);
        }

        /// <summary>
        /// Unsubscribes from the manager first; setting Timecode to null then drops the
        /// PropertyChanged handler and writes null or empty values to the outputs.
        /// </summary>
        protected override void OnRemovedFromGraph() {
            base.OnRemovedFromGraph();
            this.AssignEvents(false);
            this.Timecode = null;
        }

        /// <summary>
        /// Clears the bound timecode only when the port is enabled, a timecode is bound and the
        /// input converts to true; false or unconvertible values do nothing.
        /// </summary>
        private void setInputClear() {
            if(Timecode is null || (!enableClearPort)) { return; }

            bool? result = ConvertToBoolResult(inputClear?.Value);

            if((result.HasValue) && (result.Value)) {
                Timecode.Clear();
            }

        }

        /// <summary>
        /// On load the selector input holds its restored value, so the timecode is resolved from it
        /// again; a newly created node is resolved in OnAddedToGraph instead.
        /// </summary>
        public override void InitAfterLoadOrCreate(bool load) {
            base.InitAfterLoadOrCreate(load);
            if(load) {
                setTimecodeInternal();
            }
        }

        /// <summary>
        /// Each port is looked up by name and reused if it exists, for example after a load, and
        /// created otherwise. SingleOrDefault throws if two ports share a name. The PLAY, BREAK,
        /// STOP, RECORD and CLEAR triggers are hidden as parameters.
        /// </summary>
        public override void AddDefaultPorts() {
            inputTimecode = this.Inputs.SingleOrDefault(c => c.Name == "Timecode") ?? this.AddInputPort(null, "Timecode");
            this.inputTimecode.ShortName = DummyT._("Timecode");
            this.inputTimecode.DefaultParameterType = typeof(NameNumberIDValue);
            // An unset selector starts as an empty string, which GetTimecode resolves to no
            // timecode.
            this.inputTimecode.Value = this.inputTimecode.Value ?? String.Empty;
            this.inputTimecode.InputValueChanged += (sender, value) => {
                setTimecodeInternal();
            };
            inputPlay = this.Inputs.SingleOrDefault(c => c.Name == "PLAY") ?? AddInputPort(null, "PLAY");
            this.inputPlay.ShortName = DummyT._("PLAY");
            this.inputPlay.DefaultParameterType = typeof(object);
            this.inputPlay.ShowAsParameter = false;
            this.inputPlay.InputValueChanged += (sender, value) => {
                this.setInputPlay();
            };
            inputBreak = this.Inputs.SingleOrDefault(c => c.Name == "BREAK") ?? AddInputPort(null, "BREAK");
            this.inputBreak.ShortName = DummyT._("BREAK");
            this.inputBreak.DefaultParameterType = typeof(object);
            this.inputBreak.ShowAsParameter = false;
            this.inputBreak.InputValueChanged += (sender, value) => {
                this.setInputBreak();
            };
            inputStop = this.Inputs.SingleOrDefault(c => c.Name == "STOP") ?? AddInputPort(null, "STOP");
            this.inputStop.ShortName = DummyT._("STOP");
            this.inputStop.DefaultParameterType = typeof(object);
            this.inputStop.ShowAsParameter = false;
            this.inputStop.InputValueChanged += (sender, value) => {
                this.setInputStop();
            };
            inputRecord = this.Inputs.SingleOrDefault(c => c.Name == "RECORD") ?? AddInputPort(null, "RECORD");
            this.inputRecord.ShortName = DummyT._("RECORD");
            this.inputRecord.DefaultParameterType = typeof(object);
            this.inputRecord.ShowAsParameter = false;
            this.inputRecord.InputValueChanged += (sender, value) => {
                this.setInputRecord();
            };
            inputClear = this.Inputs.SingleOrDefault(c => c.Name == "CLEAR") ?? AddInputPort(null, "CLEAR");
            this.inputClear.ShortName = DummyT._("CLEAR");
            this.inputClear.DefaultParameterType = typeof(object);
            this.inputClear.ShowAsParameter = false;
            // The warning describes CLEAR; setInputClear itself also checks enableClearPort.
            this.inputClear.Description = "Attention!!!\r\n By trigger this Port everything in the Timecode will deleted. What remains is an empty Timecode!" +
                "\r\nTo use this Port you have to set a Parameter in the Propertys of this Node to \"True\"";
            this.inputClear.InputValueChanged += (sender, value) => {
                this.setInputClear();
            };

            #region Output
            // Outputs get their values only from the Timecode setter and the property-change
            // handler, never from the inputs directly.
            outputID = Outputs.SingleOrDefault(c => c.Name == "ID") ?? AddOutputPort(null, "ID");
            this.outputID.ShortName = DummyT._("ID");
            outputName = Outputs.SingleOrDefault(c => c.Name == "Name") ?? AddOutputPort(null, "Name");
            this.outputName.ShortName = DummyT._("Name");
            outputNumber = Outputs.SingleOrDefault(c => c.Name == "Number") ?? AddOutputPort(null, "Number");
            this.outputNumber.ShortName = DummyT._("Number");
            outputState = Outputs.SingleOrDefault(c => c.Name == "State") ?? AddOutputPort(null, "State");
            this.outputState.ShortName = DummyT._("State");
            outputDuration = Outputs.SingleOrDefault(c => c.Name == "Duration") ?? AddOutputPort(null, "Duration");
            this.outputDuration.ShortName = DummyT._("Duration");
            outputTimeElapsed = Outputs.SingleOrDefault(c => c.Name == "TimeElapsed") ?? AddOutputPort(null, "TimeElapsed");
            this.outputTimeElapsed.ShortName = DummyT._("Time Elapsed");
            outputIsRecording = Outputs.SingleOrDefault(c => c.Name == "IsRecording") ?? AddOutputPort(null, "IsRecording");
            this.outputIsRecording.ShortName = DummyT._("IsRecording");
            #endregion
        }

        /// <summary>
        /// Requires inputTimecode, so AddDefaultPorts must have run. Assigning through the property
        /// keeps subscriptions and outputs consistent.
        /// </summary>
        private void setTimecodeInternal() {
            Timecode = GetTimecode(inputTimecode.Value);
        }

        /// <summary>
        /// Resolves a selector in the order number, ID, then name compared case-insensitively.
        /// Example: "5" parses as 5, so number 5 is tried first; if no timecode has it, "5" is
        /// tried as an ID and then as a name. "Intro" fails the number parse and goes straight to
        /// the ID and name lookups. Null, empty or whitespace input yields null, as does no match.
        /// </summary>
        private static ITimecode GetTimecode(Object newValue) {
            String value = newValue == null ? String.Empty : newValue.ToString();
            if(!String.IsNullOrWhiteSpace(value)) {
                uint? timecodeNumber = value.TryConvertToUInt32();
                if(timecodeNumber.HasValue) {
                    ITimecode byNumber = TimecodeManager.getInstance().GetTimecodeByNumber(timecodeNumber.Value);
                    if(byNumber != null) {
                        return byNumber;
                    }
                }

                ITimecode byId = TimecodeManager.getInstance().GetTimecodeByID(value);
                if(byId != null) {
                    return byId;
                }
    
                ITimecode byName = TimecodeManager.getInstance().Timecodes.FirstOrDefault(c => value.EqualsIgnoreCase(((ITimecodeDefaultableParameter)c).Name, true));
                return byName;
            }

            else return null;
        }

        /// <summary>
        /// Disposal repeats the removal cleanup so no manager or timecode handler keeps a reference
        /// to this node.
        /// </summary>
        protected override void DisposeHook() {
            base.DisposeHook();
            this.AssignEvents(false);
            this.Timecode = null;
        }

        /// <summary>
        /// Always removes the handler first, so registering twice never adds it twice, and register
        /// false only removes.
        /// </summary>
        private void AssignEvents(bool register) {
            TimecodeManager tm = TimecodeManager.getInstance();

            tm.OnTimecodeChanged -= this.Manager_OnTimecodeChanged;
            if(register) {
                tm.OnTimecodeChanged += this.Manager_OnTimecodeChanged;
            }
        }

        /// <summary>
        /// Ignores other message types and nodes with no outputs. Re-resolves only in the two cases
        /// that can change the binding. While unbound, an added timecode may now match the
        /// selector. While bound, the removed one may be ours, and then the lookup may no longer
        /// find it. Processing is requested only if the resolved timecode differs from the current
        /// one.
        /// </summary>
        private void Manager_OnTimecodeChanged(IMessage message) {
            TimecodeChangedMessage tcm = message as TimecodeChangedMessage;
            if(tcm == null || this.Outputs.Count == 0) {
                return;
            }
                if(this.Timecode == null && tcm.Type == AbstractChangedMessage.EChangeType.ADDED
                || this.Timecode != null && tcm.Type == AbstractChangedMessage.EChangeType.REMOVED) {
                ITimecode tc = GetTimecode(inputTimecode?.Value);
                if(this.Timecode != tc) {
                    this.Timecode = tc;
                    OnProcessRequested();
                }
            }
        }

        /// <summary>
        /// Maps property names from the bound timecode to the matching output. State, TimeElapsed
        /// and Duration each accept two names. TimecodeTimer is ignored. Processing is requested
        /// only when the output value actually changed. The ID output is refreshed only by the
        /// Timecode setter.
        /// </summary>
        private void Timecode_PropertyChanged(Object sender, Kernel.Naming.PropertyChangedEventArgs args) {
            switch(args.PropertyName) {
                #region Name
                case "TimecodeName":
                    if(setOutputName()) {
                        OnProcessRequested();
                    }
                    break;
                #endregion
                #region Number
                case "TimecodeNumber":
                    if(setOutputNumber()) {
                        OnProcessRequested();
                    }
                    break;
                #endregion
                #region Timer
                case "TimecodeTimer":
                    break;
                #endregion
                #region IsRecording
                case "IsRecording":
                    if(setOutputIsRecording()) {
                        OnProcessRequested();
                    }
                    break;
                #endregion
                #region State
                case "State":
                case "TimecodeState":
                    if(setOutputState()) {
                        OnProcessRequested();
                    }
                    break;
                #endregion
                #region TimeElapsed
                case "TimeElapsed":
                case "TimecodeTimeElapsed":
                    if(setOutputTimeElapsed()) {
                        OnProcessRequested();
                    }
                    break;
                #endregion
                #region Duration
                case "Duration":
                case "TimecodeDuration":
                    if(setOutputDuration()) {
                        OnProcessRequested();
                    }
                    break;
                    #endregion
            }
        }

        /// <summary>
        /// Unlike the other setters it does not compare before writing, so it returns true whenever
        /// the port exists.
        /// </summary>
        private Boolean setOutputID() {
            if(this.outputID == null) { return false; }
            this.outputID.Value = (timecode as IGUITimecode)?.ID;
            return true;
        }

        private Boolean setOutputName() {
            if(this.outputName == null) { return false; }
            // The equality check skips unchanged writes, so a true return means downstream
            // processing is worth requesting.
            if(object.Equals(this.outputName.Value, (timecode as ITimecodeDefaultableParameter)?.Name)) { return false; }
            this.outputName.Value = (timecode as ITimecodeDefaultableParameter)?.Name;
            return true;
        }

        private Boolean setOutputNumber() {
            if(this.outputNumber == null) { return false; }
            if(object.Equals(this.outputNumber.Value, this.timecode?.Number)) { return false; }
            this.outputNumber.Value = this.timecode?.Number;
            return true;
        }

        private Boolean setOutputState() {
            if(this.outputState == null) { return false; }
            if(object.Equals(this.outputState.Value, (this.timecode as IGUITimecode)?.State)) { return false; }
            this.outputState.Value = (this.timecode as IGUITimecode)?.State;
            return true;
        }

        /// <summary>
        /// Converts the timecode's Duration with the single-argument TimeSpan constructor, which
        /// reads ticks: 30,000,000 ticks become 3 seconds. With no timecode it clears the output
        /// and reports a change only if a value was present.
        /// </summary>
        private Boolean setOutputDuration() {
            if(this.outputDuration == null) {
                return false;
            }

            if(this.timecode == null) {
                if(this.outputDuration.Value != null) {
                    this.outputDuration.Value = null;
                    return true;
                }

                return false;
            }

            TimeSpan value = new TimeSpan(((IGUITimecode)this.timecode).Duration);
            if(object.Equals(this.outputDuration.Value, value)) {
                return false;
            }

            this.outputDuration.Value = value;
            return true;
        }

        /// <summary>
        /// Same scheme as setOutputDuration, applied to TimeElapsed: ticks become a TimeSpan, and a
        /// null timecode clears the output.
        /// </summary>
        private Boolean setOutputTimeElapsed() {
            if(this.outputTimeElapsed == null) {
                return false;
            }

            if(this.timecode == null) {
                if(this.outputTimeElapsed.Value != null) {
                    this.outputTimeElapsed.Value = null;
                    return true;
                }

                return false;
            }

            TimeSpan value = new TimeSpan(((IGUITimecode)this.timecode).TimeElapsed);
            if(object.Equals(this.outputTimeElapsed.Value, value)) {
                return false;
            }

            this.outputTimeElapsed.Value = value;
            return true;
        }

        /// <summary>
        /// With no timecode the comparison value is null, so a previously set flag is cleared and
        /// reported as a change.
        /// </summary>
        private Boolean setOutputIsRecording() {
            if(this.outputIsRecording == null) { return false; }
            if(object.Equals(this.outputIsRecording.Value, this.timecode?.IsRecording)) { return false; }
            this.outputIsRecording.Value = this.timecode?.IsRecording;
            return true;
        }


        /// <summary>
        /// Acts as a trigger: only a value converting to true starts playback, so false, for
        /// example on release, is ignored. BREAK, STOP and RECORD below follow the same rule.
        /// </summary>
        private void setInputPlay() {
            if(this.Timecode == null) {
                return;
            }

            bool? result = ConvertToBoolResult(this.inputPlay?.Value);

            if(result.HasValue && result.Value) {
                this.Timecode.Play();
            }
        }

        private void setInputBreak() {
            if(this.Timecode == null) {
                return;
            }

            bool? result = ConvertToBoolResult(this.inputBreak?.Value);

            if(result.HasValue && result.Value) {
                this.Timecode.Break();
            }
        }

        private void setInputStop() {
            if(this.Timecode == null) {
                return;
            }

            bool? result = ConvertToBoolResult(this.inputStop?.Value);

            if(result.HasValue && result.Value) {
                this.Timecode.Stop();
            }
        }

        private void setInputRecord() {
            if(this.Timecode == null) {
                return;
            }

            bool? result = ConvertToBoolResult(this.inputRecord?.Value);

            if(result.HasValue && result.Value) {
                this.Timecode.Record();
            }
        }


        /// <summary>
        /// The setter does nothing if the same instance is assigned again. Otherwise it unhooks the
        /// old timecode, hooks the new one and rewrites all seven outputs. It does not request
        /// processing itself; callers such as Manager_OnTimecodeChanged do that when needed.
        /// </summary>
        private ITimecode Timecode {
            get {
                return timecode;
            }
            set {
                if(this.timecode != value) {
                    if(this.timecode != null) {
                        ((Kernel.Naming.ILookupable)this.timecode).PropertyChanged -= Timecode_PropertyChanged;
                    }

                    this.timecode = value;
                    if(this.timecode != null) {
                        ((Kernel.Naming.ILookupable)this.timecode).PropertyChanged += Timecode_PropertyChanged;
                    }

                    this.setOutputID();
                    this.setOutputName();
                    this.setOutputNumber();
                    this.setOutputState();
                    this.setOutputDuration();
                    this.setOutputTimeElapsed();
                    this.setOutputIsRecording();
                }
            }
        }

        private IEnumerable<GraphNodeParameter> parametersInternal = null;
        /// <summary>
        /// The node's only own parameter is the boolean switch for the CLEAR port.
        /// </summary>
        protected override IEnumerable<GraphNodeParameter> ParametersInternal {
            get {
                yield return new GraphNodeParameter(ENABLE_CLEAR, typeof(bool));
            }
        }

        /// <summary>
        /// Returns the current switch state for ENABLE_CLEAR and defers every other name to the
        /// base class.
        /// </summary>
        protected override Object getParameterInternal(GraphNodeParameter parameter) {
            if(parameter.Name == ENABLE_CLEAR) { return this.enableClearPort; }
            return base.getParameterInternal(parameter);
        }

        /// <summary>
        /// The direct cast to bool expects the value to have passed testParameterInternal, which
        /// accepts only bool.
        /// </summary>
        protected override Boolean setParameterInternal(GraphNodeParameter parameter, Object value) {
            switch(parameter.Name) {
                case ENABLE_CLEAR:
                    this.enableClearPort = (bool)value;
                    return true;
                default:
                    return base.setParameterInternal(parameter, value);
            }
        }

        /// <summary>
        /// Rejects anything but a bool for ENABLE_CLEAR, so strings like "True" fail.
        /// </summary>
        protected override Boolean testParameterInternal(GraphNodeParameter parameter, Object value) {
            switch(parameter.Name) {
                case ENABLE_CLEAR:
                    return value is bool;
                default:
                    return base.testParameterInternal(parameter, value);
            }
        }

        /// <summary>
        /// Reports the selector port's name and its current value as text; both read inputTimecode,
        /// so AddDefaultPorts must have run first.
        /// </summary>
        public String MemberInputName { get { return this.inputTimecode.Name; } }

        /// <summary>
        /// Returns null when the selector port holds no value.
        /// </summary>
        public String MemberInputValue { get { return this.inputTimecode.Value?.ToString(); } }
    }
}
