/*
 * Binds a graph node to one port of one DMX interface held by the plugin manager, chosen by an
 * interface ID and a port number given as text on two input ports. Resolving the interface or the
 * port ID re-resolves the port metadata, and a changed port is pushed to six outputs: the port
 * number, whether output or input is currently enabled, and whether the port supports output,
 * input or duplex. Four trigger inputs switch the port's output or input state on or off through
 * the manager. While the node is in a graph it listens for the manager's enabled-changed event and
 * refreshes the matching enabled output. AddDefaultPorts must create the port fields before any
 * resolving runs, since the resolvers read inputInterface and inputPort without null checks.
 */
using System;
using System.Linq;

using LumosLIB.Tools;
using LumosLIB.Tools.I18n;

using org.symefen.lumos.Kernel.Plugin;
using org.symefen.lumos.Kernel.Input.v2.InputClass;

using LumosLIB.Kernel.Log;

using DMXLIB;
using LumosLIB.Kernel;

namespace org.symefen.lumos.Kernel.Input.v2.Worker
{
    public class DMXInterfacePortNode : AbstractNode, IWrapperGraphNode
    {
        private static readonly ILumosLog log = LumosLogger.getInstance(typeof(DMXInterfacePortNode));



        public static readonly string NAME = DummyT._("DMX-Interface-Port");

        /// <summary>
        /// Type identifier passed to the base constructor.
        /// </summary>
        public static readonly string DMX_INTERFACE_PORT_TYPE = "__DMXInterfacePort";

        /// <summary>
        /// Fetches the manager singleton on every access rather than caching it.
        /// </summary>
        private static PluginManager M
        {
            get => PluginManager.getInstance();
        }

        /// <summary>
        /// Name of the Port input; needs AddDefaultPorts to have assigned inputPort.
        /// </summary>
        public string MemberInputName
        {
            get
            {
                return inputPort.Name;
            }
        }

        /// <summary>
        /// Text of the Port input's value, or null when that value is null.
        /// </summary>
        public string MemberInputValue
        {
            get
            {
                return inputPort.Value?.ToString();
            }
        }

        private DMXInterfaceMetadata dmxInterface;
        /// <summary>
        /// The port lookup depends on both interface and port ID, so a new interface re-resolves
        /// the port with the stored ID. For example, switching from interface A to B with ID 2
        /// searches B's port list for port 2.
        /// </summary>
        private DMXInterfaceMetadata DMXInterface
        {
            get
            {
                return dmxInterface;
            }
            set
            {
                if (dmxInterface != value)
                {
                    dmxInterface = value;
                    DMXInterfacePort = GetPort(dmxInterfacePortID);

                }
            }
        }

        private int dmxInterfacePortID;
        /// <summary>
        /// Same re-resolution as DMXInterface, triggered by a new port ID.
        /// </summary>
        private int DMXInterfacePortID
        {
            get
            {
                return dmxInterfacePortID;
            }
            set
            {
                if (dmxInterfacePortID != value)
                {
                    dmxInterfacePortID = value;
                    DMXInterfacePort = GetPort(dmxInterfacePortID);
                }
            }
        }

        private DMXPortMetadata dmxInterfacePort;
        /// <summary>
        /// A newly resolved port is pushed to all six outputs. The bool results are ignored here.
        /// When the port becomes null, only the Port output is cleared; the other five return early
        /// on a null port and keep their last values.
        /// </summary>
        private DMXPortMetadata DMXInterfacePort
        {
            get
            {
                return dmxInterfacePort;
            }
            set
            {
                if (dmxInterfacePort != value)
                {
                    dmxInterfacePort = value;
                    setOutputPort();
                    setOutputEnabledOut();
                    setOutputEnabledIn();
                    setOutputIsOutput();
                    setOutputIsInput();
                    setOutputIsDuplex();
                }
            }
        }



        /// <summary>
        /// Assigned in AddDefaultPorts and null until then, which is why every setOutput method
        /// checks its field first.
        /// </summary>
        private IGraphNodeOutputPort outputPort;
        private IGraphNodeOutputPort outputEnabledOut;
        private IGraphNodeOutputPort outputEnabledIn;
        private IGraphNodeOutputPort outputIsOutput;
        private IGraphNodeOutputPort outputIsInput;
        private IGraphNodeOutputPort outputIsDuplex;

        private IGraphNodeInputPort inputInterface;
        private IGraphNodeInputPort inputPort;
        private IGraphNodeInputPort inputPortType;

        /// <summary>
        /// Trigger inputs; each value change runs the matching setInput method once.
        /// </summary>
        private IGraphNodeInputPort inputActivateOut;
        private IGraphNodeInputPort inputDeactivateOut;
        private IGraphNodeInputPort inputActivateIn;
        private IGraphNodeInputPort inputDeactivateIn;


        #region Port-output management methods

        /// <summary>
        /// Returns true only when a new value was written. object.Equals handles null on either
        /// side, so a null port writes null once and then reports no change.
        /// </summary>
        private bool setOutputPort()
        {
            if (outputPort == null)
                return false;
            if (object.Equals(outputPort.Value, dmxInterfacePort?.Port))
                return false;
            outputPort.Value = dmxInterfacePort?.Port;
            return true;
        }

        /// <summary>
        /// Reports false whenever the port lacks output support; otherwise it reads the manager's
        /// output state for this interface and port. Returns true only when it writes. A null
        /// current value always counts as changed: for example, Value null and value false writes
        /// false and returns true. The enabled-changed handler relies on this result.
        /// </summary>
        private bool setOutputEnabledOut()
        {
            if (outputEnabledOut == null)
                return false;
            if (DMXInterfacePort == null)
                return false;
            //  ###  output is always false if requested interface port doesn't support output  ###
            var value = false;
            if (DMXInterfacePort.IsOutput)
                value = M.GetOutputState(dmxInterface?.InterfaceID, DMXInterfacePort.Port);
            if (outputEnabledOut.Value?.Equals(value) == true)
                return false;
            outputEnabledOut.Value = value;
            return true;
        }

        /// <summary>
        /// Mirror of setOutputEnabledOut for the input direction, using IsInput and GetInputState.
        /// </summary>
        private bool setOutputEnabledIn()
        {
            if (outputEnabledIn == null)
                return false;
            if (DMXInterfacePort == null)
                return false;
            //  ###  output is always false if requested interface port doesn't support input  ###
            var value = false;
            if (DMXInterfacePort.IsInput)
                value = M.GetInputState(dmxInterface?.InterfaceID, DMXInterfacePort.Port);
            if (outputEnabledIn.Value?.Equals(value) == true)
                return false;
            outputEnabledIn.Value = value;
            return true;
        }

        /// <summary>
        /// Publishes the port's output capability flag, writing only when it differs.
        /// </summary>
        private bool setOutputIsOutput()
        {
            if (outputIsOutput == null)
                return false;
            if (DMXInterfacePort == null)
                return false;
            if (outputIsOutput.Value?.Equals(dmxInterfacePort?.IsOutput) == true)
                return false;
            outputIsOutput.Value = dmxInterfacePort?.IsOutput;
            return true;
        }

        /// <summary>
        /// Publishes the port's input capability flag, writing only when it differs.
        /// </summary>
        private bool setOutputIsInput()
        {
            if (outputIsInput == null)
                return false;
            if (DMXInterfacePort == null)
                return false;
            if (outputIsInput.Value?.Equals(dmxInterfacePort?.IsInput) == true)
                return false;
            outputIsInput.Value = dmxInterfacePort?.IsInput;
            return true;
        }

        /// <summary>
        /// Publishes the port's duplex capability flag, writing only when it differs.
        /// </summary>
        private bool setOutputIsDuplex()
        {
            if (outputIsDuplex == null)
                return false;
            if (DMXInterfacePort == null)
                return false;
            if (outputIsDuplex.Value?.Equals(dmxInterfacePort?.IsDuplex) == true)
                return false;
            outputIsDuplex.Value = dmxInterfacePort?.IsDuplex;
            return true;
        }

        #endregion

        #region Input management methods

        /// <summary>
        /// A non-null DMXInterfacePort implies DMXInterface is non-null, because GetPort returns
        /// null without an interface and the port is re-resolved on every interface change; hence
        /// InterfaceID is read without a check. The state is switched on only when the port
        /// supports output, the converted value is true, and output is currently off. A null
        /// conversion result does nothing.
        /// </summary>
        private void setInputActivateOut()
        {
            if (DMXInterfacePort == null) return;
            
            var showValue = ConvertToBoolResult(inputActivateOut?.Value);

            if (showValue.HasValue)
            {
                if(DMXInterfacePort.IsOutput && showValue.Value && !M.GetOutputState(DMXInterface.InterfaceID, DMXInterfacePort.Port))
                    M.SetOutputState(DMXInterface.InterfaceID, DMXInterfacePort.Port, true);
            }
        }

        /// <summary>
        /// Switches output off only when it is supported, the trigger value is true and output is
        /// currently on.
        /// </summary>
        private void setInputDeactivateOut()
        {
            if (DMXInterfacePort == null) return;

            var showValue = ConvertToBoolResult(inputDeactivateOut?.Value);

            if (showValue.HasValue)
            {
                if (DMXInterfacePort.IsOutput && showValue.Value && M.GetOutputState(DMXInterface.InterfaceID, DMXInterfacePort.Port))
                    M.SetOutputState(DMXInterface.InterfaceID, DMXInterfacePort.Port, false);
            }
        }

        /// <summary>
        /// Switches input on only when it is supported, the trigger value is true and input is
        /// currently off.
        /// </summary>
        private void setInputActivateIn()
        {
            if (DMXInterfacePort == null) return;

            var showValue = ConvertToBoolResult(inputActivateIn?.Value);

            if (showValue.HasValue)
            {
                if (DMXInterfacePort.IsInput && showValue.Value && !M.GetInputState(DMXInterface.InterfaceID, DMXInterfacePort.Port))
                    M.SetInputState(DMXInterface.InterfaceID, DMXInterfacePort.Port, true);
            }
        }

        /// <summary>
        /// Switches input off only when it is supported, the trigger value is true and input is
        /// currently on.
        /// </summary>
        private void setInputDeactivateIn()
        {
            if (DMXInterfacePort == null) return;

            var showValue = ConvertToBoolResult(inputDeactivateIn?.Value);

            if (showValue.HasValue)
            {
                if (DMXInterfacePort.IsInput && showValue.Value && M.GetInputState(DMXInterface.InterfaceID, DMXInterfacePort.Port))
                    M.SetInputState(DMXInterface.InterfaceID, DMXInterfacePort.Port, false);
            }
        }

        #endregion

        /// <summary>
        /// Registers the node under the interfaces category and sets its display name.
        /// </summary>
        public DMXInterfacePortNode(GraphNodeID id)
            : base(id, DMX_INTERFACE_PORT_TYPE, KnownCategories.INTERFACES)
        {
            Name = NAME;
        }

        protected override void OnAddedToGraph()
        {
            base.OnAddedToGraph();
            // The port ID is stored first, so the interface setter that follows looks up the port
            // with the current ID.
            setPortIDInternal();
            setInterfaceInternal();
            // Subscribes to enabled-state changes only while in a graph.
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
            // After a load the inputs already hold restored values, so both lookups are rebuilt
            // from them.
            if (load)
            {
                setPortIDInternal();
                setInterfaceInternal();
            }
        }

        /// <summary>
        /// Existing ports are reused by name, for example after a load, and created only when
        /// missing. SingleOrDefault throws if two ports share a name.
        /// </summary>
        public override void AddDefaultPorts()
        {
            inputInterface = Inputs.SingleOrDefault(c => c.Name == "DMX-Interface") ??
                AddInputPort(null, "DMX-Interface");
            inputInterface.ShortName = DummyT._("DMX-Interface");
            inputInterface.DefaultParameterType = typeof(string);
            // An empty default resolves to no interface, just as an empty Port resolves to ID -1.
            inputInterface.Value = inputInterface.Value ?? string.Empty;
            inputInterface.InputValueChanged += (sender, value) =>
            {
                setInterfaceInternal();
            };

            inputPort = Inputs.SingleOrDefault(c => c.Name == "Port") ??
                AddInputPort(null, "Port");
            inputPort.ShortName = DummyT._("Port");
            inputPort.DefaultParameterType = typeof(string);
            inputPort.Value = inputPort.Value ?? string.Empty;
            inputPort.InputValueChanged += (sender, value) =>
            {
                setPortIDInternal();
            };

            inputActivateOut = Inputs.SingleOrDefault(c => c.Name == "ACTIVATE OUT") ??
                AddInputPort(null, "ACTIVATE OUT");
            inputActivateOut.ShortName = DummyT._("ACTIVATE OUT");
            inputActivateOut.DefaultParameterType = typeof(object);
            // Triggers accept any value type and are hidden from the parameter view.
            inputActivateOut.ShowAsParameter = false;
            inputActivateOut.InputValueChanged += (sender, value) =>
            {
                setInputActivateOut();
            };

            inputDeactivateOut = Inputs.SingleOrDefault(c => c.Name == "DEACTIVATE OUT") ??
                AddInputPort(null, "DEACTIVATE OUT");
            inputDeactivateOut.ShortName = DummyT._("DEACTIVATE OUT");
            inputDeactivateOut.DefaultParameterType = typeof(object);
            inputDeactivateOut.ShowAsParameter = false;
            inputDeactivateOut.InputValueChanged += (sender, value) =>
            {
                setInputDeactivateOut();
            };

            inputActivateIn = Inputs.SingleOrDefault(c => c.Name == "ACTIVATE IN") ??
                AddInputPort(null, "ACTIVATE IN");
            inputActivateIn.ShortName = DummyT._("ACTIVATE IN");
            inputActivateIn.DefaultParameterType = typeof(object);
            inputActivateIn.ShowAsParameter = false;
            inputActivateIn.InputValueChanged += (sender, value) =>
            {
                setInputActivateIn();
            };

            inputDeactivateIn = Inputs.SingleOrDefault(c => c.Name == "DEACTIVATE IN") ??
                AddInputPort(null, "DEACTIVATE IN");
            inputDeactivateIn.ShortName = DummyT._("DEACTIVATE IN");
            inputDeactivateIn.DefaultParameterType = typeof(object);
            inputDeactivateIn.ShowAsParameter = false;
            inputDeactivateIn.InputValueChanged += (sender, value) =>
            {
                setInputDeactivateIn();
            };


            // Outputs start empty and are filled by the setOutput methods once a port resolves.
            outputPort = Outputs.SingleOrDefault(c => c.Name == "Port") ??
                AddOutputPort(null, "Port");
            outputPort.ShortName = DummyT._("Port");

            outputEnabledOut = Outputs.SingleOrDefault(c => c.Name == "Out Enabled") ??
                AddOutputPort(null, "Out Enabled");
            outputEnabledOut.ShortName = DummyT._("Out Enabled");

            outputEnabledIn = Outputs.SingleOrDefault(c => c.Name == "In Enabled") ??
                AddOutputPort(null, "In Enabled");
            outputEnabledIn.ShortName = DummyT._("In Enabled");

            outputIsOutput = Outputs.SingleOrDefault(c => c.Name == "IsOutput") ??
                AddOutputPort(null, "IsOutput");
            outputIsOutput.ShortName = DummyT._("IsOutput");

            outputIsInput = Outputs.SingleOrDefault(c => c.Name == "IsInput") ??
                AddOutputPort(null, "IsInput");
            outputIsInput.ShortName = DummyT._("IsInput");

            outputIsDuplex = Outputs.SingleOrDefault(c => c.Name == "IsDuplex") ??
                AddOutputPort(null, "IsDuplex");
            outputIsDuplex.ShortName = DummyT._("IsDuplex");
        }

        private void setInterfaceInternal()
        {
            DMXInterface = GetInterface(inputInterface.Value);
        }

        /// <summary>
        /// Converts the value to text and returns the metadata of the first used interface whose
        /// InterfaceID equals it. Null, blank or unmatched text yields null, which also clears the
        /// resolved port.
        /// </summary>
        private static DMXInterfaceMetadata GetInterface(object newValue)
        {
            string val = newValue == null ? string.Empty : newValue.ToString();
            if (!string.IsNullOrWhiteSpace(val))
            {
                DMXInterfaceMetadataContainer result = M.UsedInterfaces.FirstOrDefault(i => i.Metadata.InterfaceID.Equals(val));
                if (result != null)
                    return result.Metadata;
            }
            return null;
        }

        private void setPortIDInternal()
        {
            DMXInterfacePortID = GetPortID(inputPort.Value);
        }
        /// <summary>
        /// Returns the first port metadata whose Port equals the ID, or null when there is no
        /// interface or no match. The -1 from GetPortID matches only a port numbered -1.
        /// </summary>
        private DMXPortMetadata GetPort(int portID)
        {
            if (DMXInterface != null)
            {
                DMXPortMetadata metadata = DMXInterface.PortMetadata.FirstOrDefault(p => p.Port.Equals(portID));
                return metadata;
            }
            else return null;
        }

        /// <summary>
        /// int.TryParse with default styles allows surrounding whitespace: "3" gives 3, " 7 " gives
        /// 7, "abc" gives -1 and an empty or null value gives -1.
        /// </summary>
        private static int GetPortID(object newValue)
        {
            string val = newValue == null ? string.Empty : newValue.ToString();
            if (!string.IsNullOrWhiteSpace(val))
            {
                int result;
                if (int.TryParse(val, out result))
                {
                    return result;
                }
                else
                {
                    return -1;
                }

            }
            return -1;
        }

        protected override void DisposeHook()
        {
            //  Remove all event handlers
            base.DisposeHook();
            // Unsubscribes again so a disposed node no longer receives manager events.
            AssignEvents(false);
        }

        private void AssignEvents(bool register)
        {
            // Removing before adding keeps at most one subscription, even if registration runs
            // twice.
            M.DMXInterfaceEnabledChanged -= Manager_DMXInterfaceEnabledChanged;
            if (register)
            {
                M.DMXInterfaceEnabledChanged += Manager_DMXInterfaceEnabledChanged;
            }
        }

        private void Manager_DMXInterfaceEnabledChanged(object sender, DMXInterfaceEnabledChangedEventArgs e)
        {
            // Ignores events for other interfaces, comparing against the resolved metadata
            // instance.
            if (e.Interface != DMXInterface) return;

            if (e.Type == DMXInterfaceEnabledChangedEventArgs.EType.OUT)
            {
                // Processing is requested only when the enabled output actually changed.
                if (setOutputEnabledOut())
                    OnProcessRequested();
            }
            else if (e.Type == DMXInterfaceEnabledChangedEventArgs.EType.IN)
            {
                if (setOutputEnabledIn())
                    OnProcessRequested();
            }
        }

        protected override object[] GetPortParameterEnumValues(string portName)
        {
            // Supplies the IDs of all used interfaces as choices for the DMX-Interface parameter,
            // which GetInterface then matches. Other ports use the base lookup.
            if (!"DMX-Interface".Equals(portName)) return base.GetPortParameterEnumValues(portName);
            return M.UsedInterfaces.Select(i => i.Metadata.InterfaceID).ToArray();
        }

    }

}
