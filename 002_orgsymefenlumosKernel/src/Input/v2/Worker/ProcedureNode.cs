/*
 * A graph node that runs a chosen procedure on a device or group and publishes that procedure's
 * name and icons on its outputs. The target comes from the DeviceOrGroup input: it is either the
 * session's selected group or is looked up through ProgrammerNode.GetDeviceOrGroup. The procedure
 * id comes from the "Procedure" parameter, and any change to the target or the id refreshes the
 * outputs through setAll. A false-to-true change on the RUN input calls run, which finds the
 * procedure and executes it. While the node is in a graph it listens to DeviceManager events, so
 * the target is looked up again or cleared as devices and groups appear, change or disappear.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using LumosLIB.Kernel;
using LumosLIB.Kernel.Log;
using LumosLIB.Tools.I18n;
using org.symefen.lumos.Kernel.Devices;
using org.symefen.lumos.Kernel.GUISession;
using org.symefen.lumos.Kernel.Input.v2.InputClass;
using org.symefen.lumos.Kernel.Messaging.Message;
using org.symefen.lumos.Kernel.Mixer;
using org.symefen.lumos.Kernel.Project;
using org.symefen.lumos.Kernel.HAL.Procedures;

namespace org.symefen.lumos.Kernel.Input.v2.Worker
{
    public class ProcedureNode : AbstractNode, IWrapperGraphNode
    {
        private static readonly ILumosLog log = LumosLogger.getInstance(typeof(ProcedureNode));
        public static readonly string NAME = DummyT._("Procedure");
        /// <summary>
        /// Node type string passed to the base constructor; NAME is only the initial display name.
        /// </summary>
        public static readonly string PROCEDURE_TYPE = "__Procedure";
        private const string P_PROCEDURE = "Procedure";
        private const string P_EXECUTE_ON_FREEZE = "Execute on Freeze";

        #region Variables

        /// <summary>
        /// The port fields stay null until AddDefaultPorts assigns them, and each setOutput method
        /// returns false without writing while its port is null.
        /// </summary>
        private IGraphNodeOutputPort outputDeviceOrGroup = null;
        private IGraphNodeOutputPort outputProcedureName = null;
        private IGraphNodeOutputPort outputProcedureIcon = null;
        private IGraphNodeOutputPort outputProcedureSmallIcon = null;
        private IGraphNodeInputPort inputDeviceOrGroup = null;
        private IGraphNodeInputPort inputRun = null;
        private IDeviceOrGroup deviceOrGroup;
        /// <summary>
        /// The setter compares references, so assigning the same object does nothing, while a
        /// different object, or null, reruns setAll so all four outputs follow the new target.
        /// </summary>
        private IDeviceOrGroup DeviceOrGroup
        {
            get => deviceOrGroup;
            set
            {
                if (deviceOrGroup != value)
                {
                    deviceOrGroup = value;
                    setAll();
                }
            }
        }

        /// <summary>
        /// Uses |= rather than || so every setter runs even after an earlier one reports a change.
        /// For example, an unchanged name with a changed icon still updates both icons and returns
        /// true.
        /// </summary>
        private bool setAll()
        {
            bool changed = false;
            changed |= setOutputDeviceOrGroup();
            changed |= setOutputName();
            changed |= setOutputIcon();
            changed |= setOutputSmallIcon();
            return changed;
        }

        /// <summary>
        /// Both IWrapperGraphNode members always return null for this node.
        /// </summary>
        public string MemberInputName => null;

        public string MemberInputValue => null;

        /// <summary>
        /// When load is true the target is resolved from the input value restored with the graph;
        /// otherwise nothing is resolved here.
        /// </summary>
        public override void InitAfterLoadOrCreate(bool load)
        {
            base.InitAfterLoadOrCreate(load);
            if (load) setInputDeviceOrGroup();
        }

        /// <summary>
        /// Unlike the three setters below, this one writes and reports true whenever the port
        /// exists, even if the ID is unchanged; a null target writes null.
        /// </summary>
        private bool setOutputDeviceOrGroup()
        {
            if (outputDeviceOrGroup == null) return false;
            outputDeviceOrGroup.Value = ((IGUIDeviceOrGroup)DeviceOrGroup)?.ID;
            return true;
        }

        /// <summary>
        /// The name is found by an exact ID match against procedureID. With no target or no match,
        /// newName is null and the output is cleared; an equal value leaves the port untouched and
        /// returns false.
        /// </summary>
        private bool setOutputName()
        {
            if (outputProcedureName == null) return false;
            var newName = ((IGUIDeviceOrGroup)deviceOrGroup)?.Procedures.FirstOrDefault(p => p.ID.Equals(procedureID))?.Name;
            if (object.Equals(outputProcedureName.Value, newName)) return false;
            outputProcedureName.Value = newName;
            return true;
        }

        /// <summary>
        /// Same lookup and change check as setOutputName, applied to the procedure's Icon.
        /// </summary>
        private bool setOutputIcon()
        {
            if (outputProcedureIcon == null) return false;
            var newIcon = ((IGUIDeviceOrGroup)deviceOrGroup)?.Procedures.FirstOrDefault(p => p.ID.Equals(procedureID))?.Icon;
            if (object.Equals(outputProcedureIcon.Value, newIcon)) return false;
            outputProcedureIcon.Value = newIcon;
            return true;
        }

        /// <summary>
        /// Same lookup and change check again, for SmallIcon.
        /// </summary>
        private bool setOutputSmallIcon()
        {
            if (outputProcedureSmallIcon == null) return false;
            var newSmallIcon = ((IGUIDeviceOrGroup)deviceOrGroup)?.Procedures.FirstOrDefault(p => p.ID.Equals(procedureID))?.SmallIcon;
            if (object.Equals(outputProcedureSmallIcon.Value, newSmallIcon)) return false;
            outputProcedureSmallIcon.Value = newSmallIcon;
            return true;
        }

        /// <summary>
        /// If the input holds the ID of the session's currently selected group, that selected
        /// object is used directly. Any other value, including the empty-string default, goes
        /// through ProgrammerNode.GetDeviceOrGroup. inputDeviceOrGroup is dereferenced unchecked,
        /// so AddDefaultPorts must have run first.
        /// </summary>
        private void setInputDeviceOrGroup()
        {
            if (inputDeviceOrGroup.Value is string id && id.Equals(((IGUIDeviceOrGroup)(SessionToUse as IGUISession)?.SelectedDeviceGroup)?.ID))
            {
                DeviceOrGroup = (SessionToUse as IGUISession)?.SelectedDeviceGroup as IDeviceOrGroup;
            }
            else
            {
                DeviceOrGroup = ProgrammerNode.GetDeviceOrGroup(inputDeviceOrGroup.Value, SessionToUse) as IDeviceOrGroup;
            }
        }

        /// <summary>
        /// Fires only on a rising edge: the sequence true, true, false, true calls run twice. A
        /// null or false value stores false, so the getter never returns null.
        /// </summary>
        public bool? Run { get => _run; set { if (!_run && value == true) run(); _run = value == true; } }

        #endregion

        /// <summary>
        /// Matched against procedure IDs, and in run also against procedure names ignoring case.
        /// </summary>
        private string procedureID = "reset";
        /// <summary>
        /// Passed as the last argument of executeProcedure.
        /// </summary>
        private bool executeOnFreeze = true;
        private bool _run;
        public ProcedureNode(GraphNodeID id) : base(id, PROCEDURE_TYPE, KnownCategories.DEVICES)
        {
            Name = NAME;
        }

        /// <summary>
        /// Resolves the target before subscribing to device events.
        /// </summary>
        protected override void OnAddedToGraph()
        {
            base.OnAddedToGraph();
            setInputDeviceOrGroup();
            AssignEvents(true);
        }

        protected override void OnRemovedFromGraph()
        {
            base.OnRemovedFromGraph();
            AssignEvents(false);
        }

        /// <summary>
        /// Each port is reused if one with that name already exists and is created otherwise, so
        /// restored ports keep their values.
        /// </summary>
        public override void AddDefaultPorts()
        {
            inputDeviceOrGroup = Inputs.SingleOrDefault(c => c.Name == "DeviceOrGroup") ??
                                 AddInputPort(name: "DeviceOrGroup");
            inputDeviceOrGroup.ShortName = DummyT._("Device Or Group");
            inputDeviceOrGroup.DefaultParameterType = typeof(NameNumberIDValue);
            // An empty string means no explicit target; SelectedDeviceGroupChanged follows the
            // session's selection only while this value is null or whitespace.
            inputDeviceOrGroup.Value = inputDeviceOrGroup.Value ?? string.Empty;
            inputDeviceOrGroup.ShowAsParameter = false;

            // Handle Input Value Change
            inputDeviceOrGroup.InputValueChanged += (sender, value) => { setInputDeviceOrGroup(); };

            inputRun = Inputs.SingleOrDefault(c => c.Name == "RUN") ??
                                 AddInputPort(name: "RUN");
            inputRun.ShortName = DummyT._("RUN");
            inputRun.DefaultParameterType = typeof(bool);
            inputRun.Value = inputRun.Value ?? string.Empty;
            inputRun.ShowAsParameter = false;

            // Handle Input Value Change
            inputRun.InputValueChanged += (sender, value) => { Run = ConvertToBoolResult(value); };

            outputDeviceOrGroup = Outputs.SingleOrDefault(c => c.Name == "DeviceOrGroup") ??
                                  AddOutputPort(name: "DeviceOrGroup");
            outputDeviceOrGroup.ShortName = DummyT._("Device Or Group");

            outputProcedureName = Outputs.SingleOrDefault(c => c.Name == "Name") ??
                                  AddOutputPort(name: "Name");
            outputProcedureName.ShortName = DummyT._("Name");

            outputProcedureIcon = Outputs.SingleOrDefault(c => c.Name == "Icon") ??
                                  AddOutputPort(name: "Icon");
            outputProcedureIcon.ShortName = DummyT._("Icon");

            outputProcedureSmallIcon = Outputs.SingleOrDefault(c => c.Name == "SmallIcon") ??
                                  AddOutputPort(name: "SmallIcon");
            outputProcedureSmallIcon.ShortName = DummyT._("Small Icon");
        }

        private void run()
        {
            // The lookup matches p.ID exactly, as the outputs do, and falls back to matching the
            // procedure name against procedureID ignoring case.
            var procs = ((IGUIDeviceOrGroup)deviceOrGroup)?.Procedures;
            // Example: with procedureID "reset" and a procedure whose ID differs but whose Name is
            // "RESET", the exact ID lookup fails and the name fallback matches.
            var proc = procs?.FirstOrDefault(p => p.ID.Equals(procedureID)) ?? procs?.FirstOrDefault(p => p.Name.ToLowerInvariant().Equals(procedureID.ToLowerInvariant()));
            // Nothing runs when there is no target or no match. The wrapper reports the session
            // name as both the source ID and the source name.
            if (proc != null) deviceOrGroup?.executeProcedure(proc, new ProcedureNodeWrapper(SessionToUse.Name), executeOnFreeze);
        }

        protected override void DisposeHook()
        {
            base.DisposeHook();
            // Detaches the DeviceManager handlers so a disposed node stops reacting.
            AssignEvents(false);
        }

        /// <summary>
        /// Always removes the four handlers first, so registering twice never attaches them twice,
        /// and register false only removes them.
        /// </summary>
        private void AssignEvents(bool register)
        {
            DeviceManager deviceManager = (DeviceManager)DeviceManager.getInstance();
            deviceManager.SelectedDeviceGroupChanged -= SelectedDeviceGroupChanged;
            deviceManager.DeviceGroupChanged -= DeviceGroupChanged;
            deviceManager.DeviceAdded -= DeviceAdded;
            deviceManager.DeviceRemoved -= DeviceRemoved;
            if (register)
            {
                deviceManager.SelectedDeviceGroupChanged += SelectedDeviceGroupChanged;
                deviceManager.DeviceGroupChanged += DeviceGroupChanged;
                deviceManager.DeviceAdded += DeviceAdded;
                deviceManager.DeviceRemoved += DeviceRemoved;
            }
        }

        private void SelectedDeviceGroupChanged(IMessage message)
        {
            // Each handler also detaches all handlers if it fires after disposal.
            if (IsDisposed)
            {
                AssignEvents(false);
                return;
            }
            // An explicit target in the input wins, so the selection is ignored.
            if (!string.IsNullOrWhiteSpace(inputDeviceOrGroup.Value as string)) return;
            SelectedDeviceGroupChangeMessage msg = (SelectedDeviceGroupChangeMessage)message;
            // Only selection changes from this node's own session apply.
            if (string.Equals(msg.SessionName, (SessionToUse as ISession)?.Name))
            {
                DeviceOrGroup = DeviceManager.getInstance().getSelectedDeviceGroup((SessionToUse as ISession)?.Name);
                OnProcessRequested();
            }
        }

        private void DeviceAdded(object sender, DeviceEventArgs e)
        {
            if (IsDisposed)
            {
                AssignEvents(false);
                return;
            }
            // A new device only fills an empty target; an existing target is kept.
            if (DeviceOrGroup == null)
            {
                DeviceOrGroup = ProgrammerNode.GetDeviceOrGroup(inputDeviceOrGroup.Value, SessionToUse) as IDeviceOrGroup;
                OnProcessRequested();
            }
        }

        private void DeviceRemoved(object sender, DeviceEventArgs e)
        {
            if (IsDisposed)
            {
                AssignEvents(false);
                return;
            }
            // Compares IDs, so the target is cleared only when the removed device is the current
            // one; a null target never matches a non-null ID.
            if (string.Equals(((IGUIDeviceOrGroup)DeviceOrGroup)?.ID, ((IGUIDeviceOrGroup)e.Device).ID))
            {
                DeviceOrGroup = null;
                OnProcessRequested();
            }
        }

        private void DeviceGroupChanged(IMessage message)
        {
            if (IsDisposed)
            {
                AssignEvents(false);
                return;
            }
            DeviceGroupChangedMessage msg = (DeviceGroupChangedMessage)message;
            // MODIFIED only resolves a missing target, REMOVED clears a matching target, and any
            // other change type just requests processing without touching the target.
            if (msg.Type == DeviceGroupChangedMessage.EChangeType.MODIFIED)
            {
                if (DeviceOrGroup == null)
                {
                    DeviceOrGroup = ProgrammerNode.GetDeviceOrGroup(inputDeviceOrGroup.Value, SessionToUse) as IDeviceOrGroup;
                    OnProcessRequested();
                }
            }
            else if (msg.Type == DeviceGroupChangedMessage.EChangeType.REMOVED)
            {
                if (string.Equals(((IGUIDeviceOrGroup)DeviceOrGroup)?.ID, msg.DeviceGroupID))
                {
                    DeviceOrGroup = null;
                    OnProcessRequested();
                }
            }
            else
            {
                OnProcessRequested();
            }
        }

        protected override IEnumerable<GraphNodeParameter> ParametersInternal
        {
            get
            {
                // The Procedure parameter offers the ids returned by
                // ProcedureFactory.KnownProcedures as its option list.
                yield return new GraphNodeParameter(P_PROCEDURE, typeof(string), EGenericParameterOptions.GenericTypeOptionList, ProcedureFactory.KnownProcedures().ToArray());
                yield return new GraphNodeParameter(P_EXECUTE_ON_FREEZE, typeof(bool));
            }
        }

        protected override object getParameterInternal(GraphNodeParameter parameter)
        {
            switch (parameter.Name)
            {
                case P_PROCEDURE:
                    return procedureID;
                case P_EXECUTE_ON_FREEZE:
                    return executeOnFreeze;
                default:
                    return base.getParameterInternal(parameter);
            }
        }

        protected override bool setParameterInternal(GraphNodeParameter parameter, object value)
        {
            switch (parameter.Name)
            {
                case P_PROCEDURE:
                    // The casts throw on a value of the wrong type; testParameterInternal checks
                    // the same types. A new procedure id refreshes all outputs.
                    procedureID = (string)value;
                    setAll();
                    return true;
                case P_EXECUTE_ON_FREEZE:
                    executeOnFreeze = (bool)value;
                    return true;
                default:
                    return base.setParameterInternal(parameter, value);
            }
        }

        protected override bool testParameterInternal(GraphNodeParameter parameter, object value)
        {
            switch (parameter.Name)
            {
                case P_PROCEDURE:
                    return value is string;
                case P_EXECUTE_ON_FREEZE:
                    return value is bool;
                default:
                    return base.testParameterInternal(parameter, value);
            }
        }

        /// <summary>
        /// Identifies the session that started a run as the value source passed to
        /// executeProcedure; Active is always true.
        /// </summary>
        private class ProcedureNodeWrapper : IValueSource
        {
            private readonly string name;

            public ProcedureNodeWrapper(string name)
            {
                this.name = name;
            }
            string IValueSource.SourceID => name;

            string IValueSource.Name => name;

            bool IValueSource.Active => true;
        }
    }
}
