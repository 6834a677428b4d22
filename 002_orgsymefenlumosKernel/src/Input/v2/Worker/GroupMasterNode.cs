/*
 * Binds a graph node to one device group intensity master, chosen by the text on its GroupMaster
 * input. It mirrors that master's name, group ID, number, master intensity and fader value onto
 * output ports, and it forwards the fader, flash, stomp, full and black inputs to the master.
 * setGroupMasterInternal picks the master when the node is added to the graph, after a load, when
 * the selector input changes and when the master manager reports a new group master. The
 * GroupMaster property setter moves the event subscriptions from the old master to the new one and
 * refreshes every output, so AddDefaultPorts must have created the ports before it runs.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using org.symefen.lumos.Kernel.Input.v2.InputClass;
using org.symefen.lumos.Kernel.Messaging.Message;
using LumosLIB.Kernel.Log;
using LumosLIB.Tools;
using LumosLIB.Tools.I18n;
using org.symefen.lumos.Kernel.Master;

namespace org.symefen.lumos.Kernel.Input.v2.Worker {
    public class GroupMasterNode : AbstractNode, IWrapperGraphNode {
        #region Kontanten

        private static readonly ILumosLog log
            = LumosLogger.getInstance(typeof(GroupMasterNode));
        public static readonly String NAME = DummyT._("Group Master");
        public static readonly String GROUPMASTER_TYPE = "__GroupMaster";
        #endregion

        #region Felder
        private IGraphNodeOutputPort outputName;
        private IGraphNodeOutputPort outputID;
        private IGraphNodeOutputPort outputNumber;
        private IGraphNodeOutputPort outputMasterIntensity;
        private IGraphNodeOutputPort outputFaderValue;

        private IGraphNodeInputPort inputGroupMaster;
        private IGraphNodeInputPort inputFaderValue;
        private IGraphNodeInputPort inputFlash;
        private IGraphNodeInputPort inputStomp;
        private IGraphNodeInputPort inputFull;
        private IGraphNodeInputPort inputBlack;

        /// <summary>
        /// Exposes the selector input's port name and its current value as text; the value is null
        /// while the port holds null.
        /// </summary>
        public string MemberInputName => inputGroupMaster.Name;
        public string MemberInputValue => inputGroupMaster.Value?.ToString();
        #endregion

        #region Properties

        private DeviceGroupIntensityMaster groupMaster;
        private DeviceGroupIntensityMaster GroupMaster {
            get => groupMaster;
            // Assigning the instance already bound returns at once, so the outputs are not
            // refreshed. A master whose device group does not have GroupMaster set is turned into
            // null, so the node unbinds rather than binding to it. The old master's handlers are
            // removed before the swap, so its events stop reaching this node.
            set {
                if (groupMaster == value)
                    return;
                if (value != null && !value.DeviceGroup.GroupMaster)
                    value = null;
                if (groupMaster != null) {
                    groupMaster.MasterIntensityChanged -= GroupMaster_MasterIntensityChanged;
                    groupMaster.FaderValueChanged -= GroupMaster_FaderValueChanged;
                    groupMaster.NameChanged -= GroupMaster_NameChanged;
                    groupMaster.NumberChanged -= GroupMaster_NumberChanged;
                }
                groupMaster = value;
                if (groupMaster != null) {
                    groupMaster.MasterIntensityChanged += GroupMaster_MasterIntensityChanged;
                    groupMaster.FaderValueChanged += GroupMaster_FaderValueChanged;
                    groupMaster.NameChanged += GroupMaster_NameChanged;
                    groupMaster.NumberChanged += GroupMaster_NumberChanged;
                }
                // outputID is written without a null check or change check, unlike the other four
                // outputs. The bool results of the setters below are ignored, so a rebind by
                // itself never calls OnProcessRequested.
                outputID.Value = groupMaster?.DeviceGroupID;
                setOutputName();
                setOutputNumber();
                setOutputMasterIntensity();
                setOutputFaderValue();
            }
        }
        #endregion

        #region Events

        /// <summary>
        /// Each master event refreshes only its own output, and it requests processing only when
        /// that output actually changed. A repeated event carrying the same value does nothing.
        /// </summary>
        private void GroupMaster_NumberChanged(object sender, EventArgs e) {
            if (setOutputNumber())
                OnProcessRequested();
        }

        private void GroupMaster_NameChanged(object sender, EventArgs e) {
            if (setOutputName())
                OnProcessRequested();
        }

        private void GroupMaster_MasterIntensityChanged(object sender, EventArgs e) {
            if (setOutputMasterIntensity())
                OnProcessRequested();
        }

        private void GroupMaster_FaderValueChanged(object sender, EventArgs e) {
            if (setOutputFaderValue())
                OnProcessRequested();
        }
        #endregion

        #region Methoden

        #region Output-Setter

        /// <summary>
        /// Returns false when the port does not exist yet or already holds the value.
        /// Equals(object, object) treats null and null as equal, so an unbound node whose output is
        /// already null reports no change.
        /// </summary>
        private bool setOutputName() {
            if (outputName == null)
                return false;
            if (Equals(outputName.Value, groupMaster?.Name))
                return false;
            outputName.Value = groupMaster?.Name;
            return true;
        }

        private bool setOutputNumber() {
            if (outputNumber == null)
                return false;
            if (Equals(outputNumber.Value, groupMaster?.Number))
                return false;
            outputNumber.Value = groupMaster?.Number;
            return true;
        }

        private bool setOutputMasterIntensity() {
            if (outputMasterIntensity == null)
                return false;
            if (Equals(outputMasterIntensity.Value, groupMaster?.MasterIntensity))
                return false;
            outputMasterIntensity.Value = groupMaster?.MasterIntensity;
            return true;
        }

        private bool setOutputFaderValue() {
            if (outputFaderValue == null)
                return false;
            if (Equals(outputFaderValue.Value, groupMaster?.FaderValue))
                return false;
            outputFaderValue.Value = groupMaster?.FaderValue;
            return true;
        }
        #endregion

        #region Input-Setter

        private void setInputFaderValue() {
            // A null format provider is passed to the conversion. A value that cannot be converted
            // gives null and is ignored, so the master's fader keeps its current value.
            double? fader = LumosTools.TryConvertToDouble(inputFaderValue.Value, (IFormatProvider)null);
            if (groupMaster != null && fader != null)
                groupMaster.FaderValue = fader.Value;
        }

        private void setInputaFlash() {
            // Only a real bool value reacts. The master is written only when the converted input
            // differs from its current Flash, which avoids setting the same state again.
            if (inputFlash.Value is bool flash) {
                if (groupMaster != null && !Equals(ConvertToBoolResult(flash), groupMaster.Flash))
                    groupMaster.Flash = flash;
            }
        }

        private void setInputaStomp() {
            // Stomp follows the same pattern as Flash: it reacts only to a bool value and writes
            // only on a difference from the master's Stomp.
            if (inputStomp.Value is bool stomp) {
                if (groupMaster != null && !Equals(ConvertToBoolResult(stomp), groupMaster.Stomp))
                    groupMaster.Stomp = stomp;
            }
        }

        private void setInputaFull() {
            // FULL and BLACK act as triggers rather than states. They call the master only when
            // the input converts to true, and a change back to false does nothing.
            if (groupMaster != null && Equals(ConvertToBoolResult(inputFull.Value), true))
                groupMaster.Full();
        }

        private void setInputaBlack() {
            if (groupMaster != null && Equals(ConvertToBoolResult(inputBlack.Value), true))
                groupMaster.Black();
        }
        #endregion

        #endregion

        /// <summary>
        /// Only the display name is set here. The ports are created later by AddDefaultPorts.
        /// </summary>
        public GroupMasterNode(GraphNodeID id)
            : base(id, GROUPMASTER_TYPE, KnownCategories.MASTER) {
            Name = NAME;
        }

        #region Overrides

        protected override void OnAddedToGraph() {
            base.OnAddedToGraph();
            // The master is resolved before the node subscribes to manager events.
            setGroupMasterInternal();
            AssignEvents(true);
        }

        protected override void OnRemovedFromGraph() {
            base.OnRemovedFromGraph();
            // Only the manager subscription is dropped. The master binding and its event handlers
            // stay in place until DisposeHook clears them.
            AssignEvents(false);
        }

        public override void InitAfterLoadOrCreate(bool load) {
            base.InitAfterLoadOrCreate(load);
            // Re-resolves only when load is true, using the selector value restored with the node.
            if (load)
                setGroupMasterInternal();
        }

        public override void AddDefaultPorts() {
            #region Inputs

            // Each port is first looked up by name, so a loaded node reuses its saved port and
            // only missing ports are added. The input and output both named "Fader Value" live in
            // separate collections, so they do not collide.
            inputGroupMaster = Inputs.SingleOrDefault(c => c.Name == "GroupMaster") ?? AddInputPort(null, "GroupMaster");
            inputGroupMaster.ShortName = NAME;
            inputGroupMaster.DefaultParameterType = typeof(NameNumberIDValue);
            // An unset selector becomes an empty string. An empty selector resolves to no master.
            inputGroupMaster.Value = inputGroupMaster.Value ?? string.Empty;
            inputGroupMaster.InputValueChanged += (sender, value) => setGroupMasterInternal();

            inputFaderValue = Inputs.SingleOrDefault(c => c.Name == "Fader Value") ?? AddInputPort(null, "Fader Value");
            inputFaderValue.ShortName = DummyT._("Fader Value");
            inputFaderValue.DefaultParameterType = typeof(double);
            inputFaderValue.InputValueChanged += (sender, value) => setInputFaderValue();

            inputFlash = Inputs.SingleOrDefault(c => c.Name == "Flash") ?? AddInputPort(null, "Flash");
            inputFlash.ShortName = DummyT._("Flash");
            inputFlash.DefaultParameterType = typeof(bool);
            inputFlash.ShowAsParameter = false;
            inputFlash.InputValueChanged += (sender, value) => setInputaFlash();

            inputStomp = Inputs.SingleOrDefault(c => c.Name == "Stomp") ?? AddInputPort(null, "Stomp");
            inputStomp.ShortName = DummyT._("Stomp");
            inputStomp.DefaultParameterType = typeof(bool);
            inputStomp.ShowAsParameter = false;
            inputStomp.InputValueChanged += (sender, value) => setInputaStomp();

            inputFull = Inputs.SingleOrDefault(c => c.Name == "FULL") ?? AddInputPort(null, "FULL");
            inputFull.ShortName = DummyT._("FULL");
            inputFull.DefaultParameterType = typeof(bool);
            inputFull.ShowAsParameter = false;
            inputFull.InputValueChanged += (sender, value) => setInputaFull();

            inputBlack = Inputs.SingleOrDefault(c => c.Name == "BLACK") ?? AddInputPort(null, "BLACK");
            inputBlack.ShortName = DummyT._("BLACK");
            inputBlack.DefaultParameterType = typeof(bool);
            inputBlack.ShowAsParameter = false;
            inputBlack.InputValueChanged += (sender, value) => setInputaBlack();

            #endregion

            #region Outputs

            outputName = Outputs.SingleOrDefault(c => c.Name == "Name") ?? AddOutputPort(null, "Name");
            outputName.ShortName = DummyT._("Name");

            outputID = Outputs.SingleOrDefault(c => c.Name == "DeviceGroup ID") ?? AddOutputPort(null, "DeviceGroup ID");
            outputID.ShortName = DummyT._("Device Group ID");

            outputNumber = Outputs.SingleOrDefault(c => c.Name == "Number") ?? AddOutputPort(null, "Number");
            outputNumber.ShortName = DummyT._("Number");

            outputMasterIntensity = Outputs.SingleOrDefault(c => c.Name == "Master Intensity") ?? AddOutputPort(null, "Master Intensity");
            outputMasterIntensity.ShortName = DummyT._("Master Intensity");

            outputFaderValue = Outputs.SingleOrDefault(c => c.Name == "Fader Value") ?? AddOutputPort(null, "Fader Value");
            outputFaderValue.ShortName = DummyT._("Fader Value");
            #endregion
        }
        #endregion

        #region Methoden
        /// <summary>
        /// Matching runs in a fixed order. First the selector is tried as a number: for example,
        /// "12" binds the master whose Number is 12. If no number matches, it is compared with
        /// DeviceGroupID ignoring case, and then with Name. For example, "Front" cannot be parsed
        /// as a number, so it is tried as an ID and then as a name. If no stage matches,
        /// groupMasterByName is null and the node unbinds. If several masters match at one stage,
        /// FirstOrDefault takes the first in the manager's enumeration order.
        /// </summary>
        private void setGroupMasterInternal() {
            string val = inputGroupMaster?.Value?.ToString() ?? string.Empty;
            // A selector that is blank or only whitespace unbinds the node without any lookup.
            if (!string.IsNullOrWhiteSpace(val)) {
                uint? number = LumosTools.TryConvertToUInt32(val);
                if (number != null) {
                    DeviceGroupIntensityMaster groupMasterByNumber = MasterManager.getInstance().GroupMaster.Values.FirstOrDefault(c => number.Equals(c.Number));
                    if (groupMasterByNumber != null) {
                        GroupMaster = groupMasterByNumber;
                        return;
                    }
                }
                DeviceGroupIntensityMaster groupMasterByGroupId = MasterManager.getInstance().GroupMaster.Values.FirstOrDefault(c => LumosTools.EqualsIgnoreCase(val, c.DeviceGroupID, true));
                if (groupMasterByGroupId != null) {
                    GroupMaster = groupMasterByGroupId;
                    return;
                }
                DeviceGroupIntensityMaster groupMasterByName = MasterManager.getInstance().GroupMaster.Values.FirstOrDefault(c => LumosTools.EqualsIgnoreCase(val, c.Name, true));
                GroupMaster = groupMasterByName;
            } else
                GroupMaster = null;
        }

        protected override void DisposeHook() {
            base.DisposeHook();
            AssignEvents(false);
            // Setting the property to null detaches the four master event handlers and writes
            // null-based values to the outputs.
            GroupMaster = null;
        }

        /// <summary>
        /// The handler is always removed first, so repeated registrations leave exactly one
        /// subscription. Passing false only removes it.
        /// </summary>
        private void AssignEvents(bool register) {
            MasterManager manager = MasterManager.getInstance();
            manager.MasterChanged -= MasterChanged;
            if (register)
                manager.MasterChanged += MasterChanged;
        }

        private void MasterChanged(IMessage message) {
            // The cast assumes every MasterChanged message is a MasterChangedMessage. Messages
            // about other master types are ignored.
            MasterChangedMessage typeMessage = (MasterChangedMessage)message;
            if (typeMessage.MasterType != MasterChangedMessage.EMasterChangeType.GroupMaster)
                return;

            if (typeMessage.Type == AbstractChangedMessage.EChangeType.Added) {
                // A new group master triggers resolution only while the node is unbound, so an
                // existing binding is never replaced by a later match.
                if (GroupMaster == null) {
                    setGroupMasterInternal();
                    OnProcessRequested();
                }
            } else if (typeMessage.Type == AbstractChangedMessage.EChangeType.Remove) {
                // Clears the binding only when the removed master's ID equals the bound
                // DeviceGroupID. string.Equals compares case-sensitively, although the selector
                // lookup ignores case.
                if (string.Equals(GroupMaster?.DeviceGroupID, typeMessage.MasterID)) {
                    GroupMaster = null;
                    OnProcessRequested();
                }
            } else
                OnProcessRequested();
        }
        #endregion
    }
}
