/*
 * Binds a graph node to one of the plugin manager's used DMX interfaces, chosen by the ID string
 * on its "DMX-Interface" input, and publishes that interface's metadata and live status on
 * fourteen output ports. AddDefaultPorts creates or reuses the ports and wires the input change
 * handlers. setInterfaceInternal resolves the ID through GetInterface and assigns the DMXInterface
 * property, whose setter moves the event subscriptions to the new container and refreshes the
 * outputs. After that, heartbeat, restart and availability events from the container, and enabled
 * changes from the manager, each update one output and request processing only when its value
 * actually changed. The ACTIVATE and DEACTIVATE inputs switch the interface's enabled state in the
 * manager.
 */
using System;
using System.Linq;
using org.symefen.lumos.Kernel.Input.v2.InputClass;
using LumosLIB.Tools.I18n;
using org.symefen.lumos.Kernel.Plugin;
using LumosLIB.Kernel;
using LumosLIB.Kernel.Log;

namespace org.symefen.lumos.Kernel.Input.v2.Worker
{
    public class DMXInterfaceNode : AbstractNode, IWrapperGraphNode
    {
        private static readonly ILumosLog log = LumosLogger.getInstance(typeof(DMXInterfaceNode));

        /// <summary>
        /// Assigned as the node's Name in the constructor.
        /// </summary>
        public static readonly String NAME = DummyT._("DMX-Interface");
        /// <summary>
        /// Type key handed to the base constructor to identify this node kind.
        /// </summary>
        public static readonly String DMX_INTERFACE_TYPE = "__DMXInterface";

        /// <summary>
        /// Resolves the PluginManager singleton on every access; no instance is cached here.
        /// </summary>
        private static PluginManager M => PluginManager.getInstance();

        public string MemberInputName { get { return this.inputInterface.Name; } }
        /// <summary>
        /// Null when the port holds no value, otherwise the value's string form, which GetInterface
        /// treats as an interface ID.
        /// </summary>
        public string MemberInputValue { get { return this.inputInterface.Value?.ToString() ?? null; } }

        private IGraphNodeOutputPort outputID;
        private IGraphNodeOutputPort outputVendor;
        private IGraphNodeOutputPort outputModel;
        private IGraphNodeOutputPort outputSerialNumber;
        private IGraphNodeOutputPort outputHasRDM;
        private IGraphNodeOutputPort outputVendorID;
        private IGraphNodeOutputPort outputModelID;
        private IGraphNodeOutputPort outputDescription;
        private IGraphNodeOutputPort outputEnabled;
        private IGraphNodeOutputPort outputAvailable;
        private IGraphNodeOutputPort outputHeartbeat;
        private IGraphNodeOutputPort outputHeartbeatRestarts;
        private IGraphNodeOutputPort outputOutputPorts;
        private IGraphNodeOutputPort outputInputPorts;

        private IGraphNodeInputPort inputInterface;
        private IGraphNodeInputPort inputActivate;
        private IGraphNodeInputPort inputDeactivate;

        /// <summary>
        /// Stays null until the input ID matches a used interface, and is reset to null on removal
        /// or disposal.
        /// </summary>
        private DMXInterfaceMetadataContainer dmxInterface = null;

        /// <summary>
        /// All writes should go through this property, because the setter keeps the event
        /// subscriptions and the output values in step with the field.
        /// </summary>
        private DMXInterfaceMetadataContainer DMXInterface
        {
            get { return dmxInterface; }
            set
            {
                // Assigning the same container again does nothing, so its handlers are not
                // attached twice and no refresh runs.
                if (!object.ReferenceEquals(dmxInterface, value))
                {
                    if (dmxInterface != null)
                    {
                        // The old container is unhooked first, so its heartbeat and availability
                        // changes no longer reach this node.
                        dmxInterface.HeartbeatsReceivedChanged -= DmxInterface_HeartbeatsReceivedChanged;
                        dmxInterface.HeartbeatsRestartsChanged -= DmxInterface_HeartbeatsRestartsChanged;
                        dmxInterface.AvailableChanged -= DmxInterface_AvailableChanged;
                    }

                    dmxInterface = value;

                    if (dmxInterface != null)
                    {
                        dmxInterface.HeartbeatsReceivedChanged += DmxInterface_HeartbeatsReceivedChanged;
                        dmxInterface.HeartbeatsRestartsChanged += DmxInterface_HeartbeatsRestartsChanged;
                        dmxInterface.AvailableChanged += DmxInterface_AvailableChanged;
                    }

                    // Return values are ignored here and no processing is requested. With a null
                    // value the metadata outputs become null, while OutputPorts and InputPorts
                    // keep their previous counts because those setters return early without a
                    // container.
                    setOutputID();
                    setOutputVendor();
                    setOutputModel();
                    setOutputSerialNumber();
                    setOutputHasRDM();
                    setOutputVendorID();
                    setOutputModelID();
                    setOutputDescription();
                    setOutputEnabled();
                    setOutputAvailable();
                    setOutputHeartbeat();
                    setOutputHeartbeatRestarts();
                    setOutputOutputPorts();
                    setOutputInputPorts();
                }
            }
        }

        /// <summary>
        /// Unlike the other setters, this one writes without comparing and returns true whenever
        /// the port exists.
        /// </summary>
        bool setOutputID()
        {
            if (outputID == null) return false;
            outputID.Value = dmxInterface?.Metadata.InterfaceID;
            return true;
        }

        /// <summary>
        /// Same pattern as the setters below: false when the port does not exist or already holds
        /// an equal value, true after a write. For example, Vendor "A" replaced by "A" returns
        /// false, so an event handler requests no processing.
        /// </summary>
        bool setOutputVendor()
        {
            if (outputVendor == null) return false;
            if (object.Equals(outputVendor.Value, dmxInterface?.Metadata.Vendor)) return false;
            outputVendor.Value = dmxInterface?.Metadata.Vendor;
            return true;
        }

        bool setOutputModel()
        {
            if (outputModel == null) return false;
            if (object.Equals(outputModel.Value, dmxInterface?.Metadata.Model)) return false;
            outputModel.Value = dmxInterface?.Metadata.Model;
            return true;
        }

        bool setOutputSerialNumber()
        {
            if (outputSerialNumber == null) return false;
            if (object.Equals(outputSerialNumber.Value, dmxInterface?.Metadata.SerialNr)) return false;
            outputSerialNumber.Value = dmxInterface?.Metadata.SerialNr;
            return true;
        }

        bool setOutputHasRDM()
        {
            if (outputHasRDM == null) return false;
            if (object.Equals(outputHasRDM.Value, dmxInterface?.Metadata.HasRDM)) return false;
            outputHasRDM.Value = dmxInterface?.Metadata.HasRDM;
            return true;
        }

        bool setOutputVendorID()
        {
            if (outputVendorID == null) return false;
            if (object.Equals(outputVendorID.Value, dmxInterface?.Metadata.VendorID)) return false;
            outputVendorID.Value = dmxInterface?.Metadata.VendorID;
            return true;
        }

        bool setOutputModelID()
        {
            if (outputModelID == null) return false;
            if (object.Equals(outputModelID.Value, dmxInterface?.Metadata.ModelID)) return false;
            outputModelID.Value = dmxInterface?.Metadata.ModelID;
            return true;
        }

        bool setOutputDescription()
        {
            if (outputDescription == null) return false;
            if (object.Equals(outputDescription.Value, dmxInterface?.Metadata.Description)) return false;
            outputDescription.Value = dmxInterface?.Metadata.Description;
            return true;
        }

        bool setOutputEnabled()
        {
            if (outputEnabled == null) return false;
            // Enabled is read from the manager rather than from the container; with no bound
            // interface the manager is asked about a null ID.
            var val = M.GetEnabled(dmxInterface?.Metadata.InterfaceID);
            if (object.Equals(outputEnabled.Value, val)) return false;
            outputEnabled.Value = val;
            return true;
        }

        bool setOutputAvailable()
        {
            if (outputAvailable == null) return false;
            var val = dmxInterface?.Available;
            if (object.Equals(outputAvailable.Value, val)) return false;
            outputAvailable.Value = val;
            return true;
        }

        bool setOutputHeartbeat()
        {
            if (outputHeartbeat == null) return false;
            // Property name spelled as the container defines it.
            var val = dmxInterface?.HeartbeatsRecieved;
            if (object.Equals(outputHeartbeat.Value, val)) return false;
            outputHeartbeat.Value = val;
            return true;
        }

        bool setOutputHeartbeatRestarts()
        {
            if (outputHeartbeatRestarts == null) return false;
            var val = dmxInterface?.HeartbeatRestarts;
            if (object.Equals(outputHeartbeatRestarts.Value, val)) return false;
            outputHeartbeatRestarts.Value = val;
            return true;
        }

        bool setOutputOutputPorts()
        {
            // Both counts need a container. The int is boxed and compared with object.Equals, so a
            // stored 4 and a new 4 count as equal.
            if (outputOutputPorts == null || dmxInterface == null) return false;
            var val = dmxInterface.Metadata.OutputPorts.Count;
            if (object.Equals(outputOutputPorts.Value, val)) return false;
            outputOutputPorts.Value = val;
            return true;
        }

        bool setOutputInputPorts()
        {
            if (outputInputPorts == null || dmxInterface == null) return false;
            var val = dmxInterface.Metadata.InputPorts.Count;
            if (object.Equals(outputInputPorts.Value, val)) return false;
            outputInputPorts.Value = val;
            return true;
        }

        /// <summary>
        /// Enables the bound interface only when the input converts to true; false or an
        /// unconvertible value does nothing. SetEnabled is called only if the interface is
        /// currently disabled, so repeated triggers cause no redundant calls.
        /// </summary>
        void setInputActivate()
        {
            if (DMXInterface == null) return;
            var val = AbstractNode.ConvertToBoolResult(inputActivate?.Value);
            if (val.HasValue) if (val.Value)
                    if (!M.GetEnabled(DMXInterface.Metadata.InterfaceID)) M.SetEnabled(DMXInterface.Metadata.InterfaceID, true);
        }

        /// <summary>
        /// Mirror of setInputActivate: a true value disables the interface, and only when it is
        /// currently enabled.
        /// </summary>
        void setInputDeactivate()
        {
            if (DMXInterface == null) return;
            var val = AbstractNode.ConvertToBoolResult(inputDeactivate?.Value);
            if (val.HasValue) if (val.Value)
                    if (M.GetEnabled(DMXInterface.Metadata.InterfaceID)) M.SetEnabled(DMXInterface.Metadata.InterfaceID, false);
        }

        public DMXInterfaceNode(GraphNodeID id) : base(id, DMX_INTERFACE_TYPE, KnownCategories.INTERFACES)
        {
            this.Name = NAME;
        }

        /// <summary>
        /// The interface is resolved from the current input before manager events are subscribed,
        /// so the first enabled change already has a container to compare against.
        /// </summary>
        protected override void OnAddedToGraph()
        {
            base.OnAddedToGraph();
            setInterfaceInternal();
            AssignEvents(register: true);
        }

        /// <summary>
        /// Clearing DMXInterface detaches the container's handlers and resets the outputs, as in
        /// the setter.
        /// </summary>
        protected override void OnRemovedFromGraph()
        {
            base.OnRemovedFromGraph();
            AssignEvents(register: false);
            DMXInterface = null;
        }

        /// <summary>
        /// On load the input already holds a stored ID, so it is resolved again here.
        /// </summary>
        public override void InitAfterLoadOrCreate(bool load)
        {
            base.InitAfterLoadOrCreate(load);
            if (load) setInterfaceInternal();
        }

        /// <summary>
        /// Each port is first looked up by name, so ports restored from a saved graph are reused
        /// and only missing ones are added. SingleOrDefault throws if two ports share a name.
        /// </summary>
        public override void AddDefaultPorts()
        {
            inputInterface = Inputs.SingleOrDefault(c => c.Name == "DMX-Interface") ?? AddInputPort(null, "DMX-Interface");
            inputInterface.ShortName = DummyT._("DMX-Interface");
            inputInterface.DefaultParameterType = typeof(string);
            // An empty string instead of null makes GetInterface return null, leaving the node
            // unbound.
            inputInterface.Value = inputInterface.Value ?? string.Empty;
            // Any change of the ID resolves the container again; the setter ignores it when the
            // same container comes back.
            inputInterface.InputValueChanged += delegate (GraphNodePortID sender, object value) { setInterfaceInternal(); };

            inputActivate = Inputs.SingleOrDefault(c => c.Name == "ACTIVATE") ?? AddInputPort(null, "ACTIVATE");
            inputActivate.ShortName = DummyT._("ACTIVATE");
            // Typed as object so any value can arrive; ConvertToBoolResult decides whether it
            // counts as a trigger.
            inputActivate.DefaultParameterType = typeof(object);
            inputActivate.ShowAsParameter = false;
            inputActivate.InputValueChanged += delegate (GraphNodePortID sender, object value) { setInputActivate(); };

            inputDeactivate = Inputs.SingleOrDefault(c => c.Name == "DEACTIVATE") ?? AddInputPort(null, "DEACTIVATE");
            inputDeactivate.ShortName = DummyT._("DEACTIVATE");
            inputDeactivate.DefaultParameterType = typeof(object);
            inputDeactivate.ShowAsParameter = false;
            inputDeactivate.InputValueChanged += delegate (GraphNodePortID sender, object value) { setInputDeactivate(); };

            // Output ports only get names here; their values are filled when DMXInterface is
            // assigned.
            outputID = Outputs.SingleOrDefault(c => c.Name == "ID") ?? AddOutputPort(null, "ID");
            outputID.ShortName = DummyT._("ID");

            outputVendor = Outputs.SingleOrDefault(c => c.Name == "Vendor") ?? AddOutputPort(null, "Vendor");
            outputVendor.ShortName = DummyT._("Vendor");

            outputModel = Outputs.SingleOrDefault(c => c.Name == "Model") ?? AddOutputPort(null, "Model");
            outputModel.ShortName = DummyT._("Model");

            outputSerialNumber = Outputs.SingleOrDefault(c => c.Name == "SerialNumber") ?? AddOutputPort(null, "SerialNumber");
            outputSerialNumber.ShortName = DummyT._("SerialNumber");

            outputHasRDM = Outputs.SingleOrDefault(c => c.Name == "HasRDM") ?? AddOutputPort(null, "HasRDM");
            outputHasRDM.ShortName = DummyT._("HasRDM");

            outputModelID = Outputs.SingleOrDefault(c => c.Name == "ModelID") ?? AddOutputPort(null, "ModelID");
            outputModelID.ShortName = DummyT._("ModelID");

            outputVendorID = Outputs.SingleOrDefault(c => c.Name == "VendorID") ?? AddOutputPort(null, "VendorID");
            outputVendorID.ShortName = DummyT._("VendorID");

            outputDescription = Outputs.SingleOrDefault(c => c.Name == "Description") ?? AddOutputPort(null, "Description");
            outputDescription.ShortName = DummyT._("Description");

            outputEnabled = Outputs.SingleOrDefault(c => c.Name == "Enabled") ?? AddOutputPort(null, "Enabled");
            outputEnabled.ShortName = DummyT._("Enabled");

            outputAvailable = Outputs.SingleOrDefault(c => c.Name == "Available") ?? AddOutputPort(null, "Available");
            outputAvailable.ShortName = DummyT._("Available");

            outputHeartbeat = Outputs.SingleOrDefault(c => c.Name == "Heartbeat") ?? AddOutputPort(null, "Heartbeat");
            outputHeartbeat.ShortName = DummyT._("Heartbeat");

            outputHeartbeatRestarts = Outputs.SingleOrDefault(c => c.Name == "HeartbeatRestarts") ?? AddOutputPort(null, "HeartbeatRestarts");
            outputHeartbeatRestarts.ShortName = DummyT._("HeartbeatRestarts");

            outputOutputPorts = Outputs.SingleOrDefault(c => c.Name == "OutputPorts") ?? AddOutputPort(null, "OutputPorts");
            outputOutputPorts.ShortName = DummyT._("OutputPorts");

            outputInputPorts = Outputs.SingleOrDefault(c => c.Name == "InputPorts") ?? AddOutputPort(null, "InputPorts");
            outputInputPorts.ShortName = DummyT._("InputPorts");
        }

        /// <summary>
        /// Runs on add, on load and on every change of the ID input. An unknown ID unbinds the
        /// node.
        /// </summary>
        private void setInterfaceInternal()
        {
            DMXInterface = GetInterface(inputInterface.Value);
        }

        /// <summary>
        /// Null or whitespace input returns null without searching. Otherwise the first used
        /// interface whose InterfaceID equals the string is returned, for example "X" matching a
        /// container with ID "X", and no match also gives null.
        /// </summary>
        private static DMXInterfaceMetadataContainer GetInterface(object newValue)
        {
            var val = newValue == null ? string.Empty : newValue.ToString();
            if (!string.IsNullOrWhiteSpace(val))
            {
                var res = M.UsedInterfaces.FirstOrDefault(i => i.Metadata.InterfaceID.Equals(val));
                if (res != null) return res;
            }
            return null;
        }



        /// <summary>
        /// The binding is cleared before base disposal so the container's handlers are removed; the
        /// manager subscription is dropped last.
        /// </summary>
        protected override void DisposeHook()
        {
            DMXInterface = null;
            base.DisposeHook();

            AssignEvents(register: false);
        }

        /// <summary>
        /// Always unsubscribes first, so calling with register true twice leaves one handler, and
        /// register false only removes it.
        /// </summary>
        void AssignEvents(bool register)
        {
            M.DMXInterfaceEnabledChanged -= Manager_DMXInterfaceEnabledChanged;
            if (register)
            {
                M.DMXInterfaceEnabledChanged += Manager_DMXInterfaceEnabledChanged;
            }
        }

        /// <summary>
        /// The manager raises this for every interface, so events whose Interface is not the bound
        /// container's Metadata are ignored. Only the System change type updates the Enabled
        /// output; other types fall through the switch.
        /// </summary>
        private void Manager_DMXInterfaceEnabledChanged(object sender, DMXInterfaceEnabledChangedEventArgs e)
        {
            if (!object.Equals(e.Interface, DMXInterface?.Metadata)) return;

            switch (e.Type)
            {
                case DMXInterfaceEnabledChangedEventArgs.EType.System:
                    if (setOutputEnabled()) OnProcessRequested();
                    break;
            }
        }

        /// <summary>
        /// Processing is requested only when the heartbeat output really changed, so repeated equal
        /// values do not trigger the graph.
        /// </summary>
        private void DmxInterface_HeartbeatsReceivedChanged(object sender, EventArgs e)
        {
            if (setOutputHeartbeat()) OnProcessRequested();
        }

        private void DmxInterface_HeartbeatsRestartsChanged(object sender, EventArgs e)
        {
            if (setOutputHeartbeatRestarts()) OnProcessRequested();
        }

        private void DmxInterface_AvailableChanged(object sender, EventArgs e)
        {
            if (setOutputAvailable()) OnProcessRequested();
        }

        /// <summary>
        /// The choices offered for the DMX-Interface port are the IDs of the manager's used
        /// interfaces, the same set GetInterface searches. Every other port defers to the base
        /// class.
        /// </summary>
        protected override object[] GetPortParameterEnumValues(string portName)
        {
            if (!"DMX-Interface".Equals(portName)) return base.GetPortParameterEnumValues(portName);
            return M.UsedInterfaces.Select(i => i.Metadata.InterfaceID).ToArray();
        }
    }
}
