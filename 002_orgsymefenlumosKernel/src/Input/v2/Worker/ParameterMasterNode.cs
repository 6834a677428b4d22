/*
 * Binds a graph node to one parameter master taken from the master manager and mirrors that
 * master's name, ID, number, fader value and top bound onto output ports. Inputs pick the master
 * (by number, then ID, then name), set its fader value, or trigger doubling and halving. The
 * master's own events and the manager's MasterChanged message refresh the outputs, and processing
 * is requested only when an output actually changed or the bound master was affected.
 * AddDefaultPorts has to run before a master is bound, because the ParameterMaster setter writes
 * outputID without a null check.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using org.symefen.lumos.Kernel.Input.v2.Worker;
using org.symefen.lumos.Kernel.Input.v2.InputClass;

namespace org.symefen.lumos.Kernel.Input.v2.Worker
{
    /// Graph node for a parameter master
    public class ParameterMasterNode : AbstractNode, IWrapperGraphNode
    {
        private static readonly LumosLIB.Kernel.Log.ILumosLog log = LumosLIB.Kernel.Log.LumosLogger.getInstance(typeof(ParameterMasterNode));
        public static readonly string NAME = LumosLIB.Tools.I18n.DummyT._("Parameter Master");
        /// <summary>
        /// Node type key handed to the base constructor, separate from the translatable display
        /// NAME.
        /// </summary>
        public static readonly string parameterMaster_TYPE = "__ParameterMaster";

        private IGraphNodeOutputPort outputName;
        private IGraphNodeOutputPort outputID;
        private IGraphNodeOutputPort outputNumber;
        private IGraphNodeOutputPort outputFaderValue;
        private IGraphNodeOutputPort outputTopValue;

        private IGraphNodeInputPort inputParameterMaster;
        private IGraphNodeInputPort inputValue;
        private IGraphNodeInputPort inputDouble;
        private IGraphNodeInputPort inputHalf;

        /// parameterMaster by which this node will drive
        private lumos.Kernel.Master.ParameterMaster parameterMaster;

        public String MemberInputName => inputParameterMaster.Name;
        /// <summary>
        /// Null when the selector port holds no value; otherwise the value's string form.
        /// </summary>
        public string MemberInputValue => inputParameterMaster.Value?.ToString();

        /// current parameterMaster
        private lumos.Kernel.Master.ParameterMaster ParameterMaster
        {
            get { return this.parameterMaster; }
            set
            {
                // Assigning the same instance again is a no-op, so handlers are not re-attached
                // and outputs are not rewritten.
                if (!object.ReferenceEquals(parameterMaster, value))
                {
                    // The old master is detached before the swap so its later events no longer
                    // update this node.
                    if (this.parameterMaster != null)
                    {
                        this.parameterMaster.ValueChanged -= ParameterMaster_ValueChanged;
                        this.parameterMaster.NameChanged -= ParameterMaster_NameChanged;
                        this.parameterMaster.NumberChanged -= ParameterMaster_NumberChanged;
                    }
                    this.parameterMaster = value;
                    if (this.parameterMaster != null)
                    {
                        this.parameterMaster.ValueChanged += ParameterMaster_ValueChanged;
                        this.parameterMaster.NameChanged += ParameterMaster_NameChanged;
                        this.parameterMaster.NumberChanged += ParameterMaster_NumberChanged;
                    }
                    // With a null master every output becomes null; ID is written directly,
                    // without the change check the other outputs use.
                    outputID.Value = parameterMaster?.ID;
                    setOutputName();
                    setOutputNumber();
                    setOutputFaderValue();
                    setOutputTopValue();
                }
            }
        }

        private void ParameterMaster_NumberChanged(object sender, EventArgs e)
        {
            // Processing is requested only if the number output really changed.
            if (setOutputNumber()) OnProcessRequested();
        }

        private void ParameterMaster_NameChanged(object sender, EventArgs e)
        {
            if (setOutputName()) OnProcessRequested();
        }

        private void ParameterMaster_ValueChanged(object sender, EventArgs e)
        {
            bool ret = false;
            // `|=` is used instead of `||` so both setters always run; a short-circuit would skip
            // updating the top value whenever the fader value changed.
            ret |= setOutputFaderValue();
            ret |= setOutputTopValue();
            if (ret) OnProcessRequested();
        }

        /// <summary>
        /// The output setters share one pattern: they return false when the port is missing or
        /// already holds an equal value, and true after writing. object.Equals treats two nulls as
        /// equal, so clearing an already empty output reports no change. Example: output "Dim" with
        /// master name "Dim" gives false, so no processing is requested.
        /// </summary>
        private bool setOutputName()
        {
            if (outputName == null) return false;
            if (object.Equals(outputName.Value, parameterMaster?.Name)) return false;
            outputName.Value = parameterMaster?.Name;
            return true;
        }

        private bool setOutputNumber()
        {
            if (outputNumber == null) return false;
            if (Object.Equals(outputNumber.Value, parameterMaster?.Number)) return false;
            outputNumber.Value = parameterMaster?.Number;
            return true;
        }

        private bool setOutputFaderValue()
        {
            if (outputFaderValue == null) return false;
            if (object.Equals(outputFaderValue.Value, parameterMaster?.FaderValue)) return false;
            outputFaderValue.Value = parameterMaster?.FaderValue;
            return true;
        }

        private bool setOutputTopValue()
        {
            if (outputTopValue == null) return false;
            if (Object.Equals(outputTopValue.Value, parameterMaster?.TopBound)) return false;
            outputTopValue.Value = parameterMaster?.TopBound;
            return true;
        }

        private void setInputaValue()
        {
            // A value that cannot be turned into a double yields null and is ignored. For example,
            // "abc" leaves the fader untouched.
            var value = LumosLIB.Tools.LumosTools.TryConvertToDouble(inputValue.Value, null);
            if (parameterMaster != null && value != null) parameterMaster.FaderValue = value.Value;
        }

        private void setInputaDouble()
        {
            // Only a converted result equal to true triggers the action, so false, null or an
            // unconvertible value do nothing. The action therefore fires each time the input
            // changes to a true value.
            if (parameterMaster != null && Object.Equals(ConvertToBoolResult(inputDouble.Value), true))
                parameterMaster.DoubleTimes();
        }

        private void setInputaHalf()
        {
            if (parameterMaster != null && Object.Equals(ConvertToBoolResult(inputHalf.Value), true))
                parameterMaster.HalfTimes();
        }

        public ParameterMasterNode(GraphNodeID id)
            : base(id, parameterMaster_TYPE, KnownCategories.MASTER)
        {
            this.Name = NAME;
        }

        /// <summary>
        /// The master is resolved before manager events are registered, so the node starts with its
        /// outputs filled.
        /// </summary>
        protected override void OnAddedToGraph()
        {
            base.OnAddedToGraph();
            setParameterMasterInternal();
            AssignEvents(true);
        }

        protected override void OnRemovedFromGraph()
        {
            base.OnRemovedFromGraph();
            AssignEvents(false);
        }

        public override void InitAfterLoadOrCreate(bool load)
        {
            base.InitAfterLoadOrCreate(load);
            // Only loaded nodes resolve here. A freshly created node has an empty selector, so it
            // has nothing to resolve.
            if (load) setParameterMasterInternal();
        }

        public override void AddDefaultPorts()
        {
            // A port with this name is reused when it already exists (for example after loading),
            // otherwise it is created. SingleOrDefault throws if two ports share the name.
            inputParameterMaster = this.Inputs.SingleOrDefault(c => c.Name == "ParameterMaster") ?? AddInputPort(name: "ParameterMaster");
            inputParameterMaster.ShortName = NAME;
            inputParameterMaster.DefaultParameterType = typeof(NameNumberIDValue);
            // An empty string instead of null gives the resolver a defined "no selection" value.
            this.inputParameterMaster.Value = this.inputParameterMaster.Value ?? String.Empty;
            this.inputParameterMaster.InputValueChanged += (sender, value) =>
            {
                setParameterMasterInternal();
            };

            inputValue = this.Inputs.SingleOrDefault(c => c.Name == "Fader Value") ?? AddInputPort(name: "Fader Value");
            inputValue.ShortName = LumosLIB.Tools.I18n.DummyT._("Fader Value");
            inputValue.DefaultParameterType = typeof(double);
            this.inputValue.InputValueChanged += (sender, value) =>
            {
                setInputaValue();
            };

            inputDouble = this.Inputs.SingleOrDefault(c => c.Name == "Double") ?? AddInputPort(name: "Double");
            inputDouble.ShortName = LumosLIB.Tools.I18n.DummyT._("Double");
            inputDouble.DefaultParameterType = typeof(bool);
            inputDouble.ShowAsParameter = false;
            this.inputDouble.InputValueChanged += (sender, value) =>
            {
                setInputaDouble();
            };

            inputHalf = this.Inputs.SingleOrDefault(c => c.Name == "Half") ?? AddInputPort(name: "Half");
            inputHalf.ShortName = LumosLIB.Tools.I18n.DummyT._("Half");
            inputHalf.DefaultParameterType = typeof(bool);
            inputHalf.ShowAsParameter = false;
            this.inputHalf.InputValueChanged += (sender, value) =>
            {
                setInputaHalf();
            };

            outputName = this.Outputs.SingleOrDefault(c => c.Name == "Name") ?? AddOutputPort(name: "Name");
            outputName.ShortName = LumosLIB.Tools.I18n.DummyT._("Name");

            outputID = this.Outputs.SingleOrDefault(c => c.Name == "ID") ?? AddOutputPort(name: "ID");
            outputID.ShortName = LumosLIB.Tools.I18n.DummyT._("ID");

            outputNumber = this.Outputs.SingleOrDefault(c => c.Name == "Number") ?? AddOutputPort(name: "Number");
            outputNumber.ShortName = LumosLIB.Tools.I18n.DummyT._("Number");

            outputFaderValue = this.Outputs.SingleOrDefault(c => c.Name == "Fader Value") ?? AddOutputPort(name: "Fader Value");
            outputFaderValue.ShortName = LumosLIB.Tools.I18n.DummyT._("Fader Value");

            outputTopValue = this.Outputs.SingleOrDefault(c => c.Name == "Top Value") ?? AddOutputPort(name: "Top Value");
            outputTopValue.ShortName = LumosLIB.Tools.I18n.DummyT._("Top Value");
        }

        /// <summary>
        /// Resolution order: a value that parses as an unsigned number is first matched against
        /// master numbers. If nothing matches, the text is compared with IDs and then with names,
        /// ignoring case. Example: "5" binds the master numbered 5, or failing that one whose ID or
        /// name is "5". If the name lookup also fails, null is assigned and the current binding is
        /// cleared. Blank or whitespace-only input clears it too.
        /// </summary>
        private void setParameterMasterInternal()
        {
            var val = inputParameterMaster?.Value?.ToString() ?? String.Empty;
            if (!String.IsNullOrWhiteSpace(val))
            {
                var number = LumosLIB.Tools.LumosTools.TryConvertToUInt32(val);
                if (number != null)
                {
                    var pm = lumos.Kernel.Master.MasterManager.getInstance().ParameterMaster.FirstOrDefault(c => number.Equals(c.Number));
                    if (pm != null)
                    {
                        ParameterMaster = pm;
                        return;
                    }
                }
                // A numeric value that matched no number still falls through to the ID and name
                // comparisons.
                var p = lumos.Kernel.Master.MasterManager.getInstance().ParameterMaster.FirstOrDefault(c => LumosLIB.Tools.LumosTools.EqualsIgnoreCase(val, c.ID, true));
                if (p != null)
                {
                    ParameterMaster = p;
                    return;
                }
                p = lumos.Kernel.Master.MasterManager.getInstance().ParameterMaster.FirstOrDefault(c => LumosLIB.Tools.LumosTools.EqualsIgnoreCase(val, c.Name, true));
                ParameterMaster = p;
                return;
            }
            ParameterMaster = null;
        }

        /// <summary>
        /// Setting ParameterMaster to null goes through the setter, which detaches the master's
        /// event handlers.
        /// </summary>
        protected override void DisposeHook()
        {
            base.DisposeHook();
            AssignEvents(false);
            this.ParameterMaster = null;
        }

        /// <summary>
        /// The handler is always removed first, so registering twice never leaves two subscriptions
        /// and unregistering is harmless when nothing was registered.
        /// </summary>
        private void AssignEvents(bool register)
        {
            var mm = lumos.Kernel.Master.MasterManager.getInstance();
            mm.MasterChanged -= MasterChanged;
            if (register) mm.MasterChanged += MasterChanged;
        }

        private void MasterChanged(lumos.Kernel.Messaging.Message.IMessage message)
        {
            // The message is cast directly, and only parameter-master changes are handled; other
            // master types return at once.
            var cha = (lumos.Kernel.Messaging.Message.MasterChangedMessage)message;
            if (cha.MasterType != lumos.Kernel.Messaging.Message.MasterChangedMessage.EMasterChangeType.ParameterMaster) return;

            // An added master is only looked up while nothing is bound. This covers a selector
            // that names a master which did not exist yet.
            if (cha.Type == lumos.Kernel.Messaging.Message.AbstractChangedMessage.EChangeType.Add)
            {
                if (this.ParameterMaster == null)
                {
                    setParameterMasterInternal();
                    if (ParameterMaster != null) OnProcessRequested();
                }
            }
            else if (cha.Type == lumos.Kernel.Messaging.Message.AbstractChangedMessage.EChangeType.Remove)
            {
                // Matching is by ID. Processing is requested unconditionally after the removed
                // master is unbound.
                if (String.Equals(ParameterMaster?.ID, cha.MasterID))
                {
                    ParameterMaster = null;
                    OnProcessRequested();
                }
            }
            else
            {
                // Other change types only request processing for the bound master; the outputs are
                // not recomputed here.
                if (String.Equals(ParameterMaster?.ID, cha.MasterID)) OnProcessRequested();
            }
        }
    }
}
