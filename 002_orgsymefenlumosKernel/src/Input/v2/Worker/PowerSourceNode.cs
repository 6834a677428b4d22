/*
 * Resolves a text input to a power source held by the electricity manager and publishes that
 * source's ID, name, number, voltage, limits and current usage on eight output ports. The input is
 * matched by number first, then by ID, then by name ignoring case. The match is stored in a
 * private property whose setter rewrites every output. Manager events keep the outputs current:
 * consumption events refresh only the two usage ports, and change events re-resolve the input and
 * refresh the rest. Outputs are written only once AddDefaultPorts has created the ports, because
 * each setter skips a port that is still null.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using LumosLIB.Kernel.Log;
using org.symefen.lumos.Kernel.Electricity;
using org.symefen.lumos.Kernel.Messaging.Message;
using LumosLIB.Tools;
using static LumosLIB.Tools.I18n.Text;
using LumosLIB.Tools.I18n;
using org.symefen.lumos.Kernel.Input.v2.InputClass;

namespace org.symefen.lumos.Kernel.Input.v2.Worker
{
    public class PowerSourceNode : AbstractNode, IWrapperGraphNode
    {
        public static readonly string NAME = DummyT._("Power Source");
        private static readonly ILumosLog log = LumosLogger.getInstance(typeof(PowerSourceNode));

        /// <summary>
        /// Node type key passed to the base constructor, together with the electricity category.
        /// </summary>
        public static readonly string POWERSOURCE_TYPE = "__PowerSource";

        private IGraphNodeOutputPort outputID;

        private IGraphNodeOutputPort outputName;

        private IGraphNodeOutputPort outputNumber;

        private IGraphNodeOutputPort outputVoltage;

        private IGraphNodeOutputPort outputPossibleAmps;

        private IGraphNodeOutputPort outputPossibleWatts;

        private IGraphNodeOutputPort outputSumUsageAmps;

        private IGraphNodeOutputPort outputSumUsageWatts;

        private IGraphNodeInputPort inputPowerSource;

        public PowerSourceNode(GraphNodeID id) : base(id, POWERSOURCE_TYPE, KnownCategories.ELECTRICITY)
        {
            Name = NAME;

        }

        /// <summary>
        /// Gives the name of the single input port, for code that wraps this node.
        /// </summary>
        public String MemberInputName
        {
            get
            {
                return inputPowerSource.Name;
            }
        }

        /// <summary>
        /// Gives the input value as text, or null when the value is null.
        /// </summary>
        public String MemberInputValue
        {
            get
            {
                return inputPowerSource.Value?.ToString();
            }
        }

        #region Parameter managment

        private IEnumerable<GraphNodeParameter> parametersInternal;

        #endregion Parameter managment

        protected override void OnAddedToGraph()
        {
            base.OnAddedToGraph();

            // Resolves the source before subscribing, so the outputs match the input before any
            // manager event arrives.
            setPowerSourceInternal();
            AssignEvents(true);
        }

        protected override void OnRemovedFromGraph()
        {
            base.OnRemovedFromGraph();

            AssignEvents(false);
        }

        public override void InitAfterLoadOrCreate(Boolean load)
        {
            base.InitAfterLoadOrCreate(load);

            // Only a loaded node resolves here, using the input value restored with it.
            if (load)
                setPowerSourceInternal();
        }

        public override void AddDefaultPorts()
        {
            // Reuses a port of the same name if one exists, for example after loading, so ports
            // are never duplicated. SingleOrDefault throws if two inputs share the name.
            inputPowerSource = Inputs.SingleOrDefault(c => c.Name == "PowerSource") ?? AddInputPort(null, "PowerSource");
            inputPowerSource.ShortName = DummyT._("Power Source");
            inputPowerSource.DefaultParameterType = typeof(NameNumberIDValue);
            // A null value becomes an empty string, which GetPowerSource turns into no source.
            inputPowerSource.Value = inputPowerSource.Value ?? String.Empty;
            // Every change to the input value re-resolves the source. The setter then rewrites the
            // outputs.
            inputPowerSource.InputValueChanged += (sender, value) =>
            {
                setPowerSourceInternal();
            };

            outputID = Outputs.SingleOrDefault(c => c.Name == "ID") ?? AddOutputPort(null, "ID");
            outputID.ShortName = DummyT._("ID");

            outputName = Outputs.SingleOrDefault(c => c.Name == "Name") ?? AddOutputPort(null, "Name");
            outputName.ShortName = DummyT._("Name");

            outputNumber = Outputs.SingleOrDefault(c => c.Name == "Number") ?? AddOutputPort(null, "Number");
            outputNumber.ShortName = DummyT._("Number");

            outputVoltage = Outputs.SingleOrDefault(c => c.Name == "Voltage") ?? AddOutputPort(null, "Voltage");
            outputVoltage.ShortName = DummyT._("Voltage");

            outputPossibleAmps = Outputs.SingleOrDefault(c => c.Name == "PossibleAmps") ?? AddOutputPort(null, "PossibleAmps");
            outputPossibleAmps.ShortName = DummyT._("Imax");

            outputPossibleWatts = Outputs.SingleOrDefault(c => c.Name == "PossibleWatts") ?? AddOutputPort(null, "PossibleWatts");
            outputPossibleWatts.ShortName = DummyT._("Pmax");

            outputSumUsageAmps = Outputs.SingleOrDefault(c => c.Name == "SumUsageAmps") ?? AddOutputPort(null, "SumUsageAmps");
            outputSumUsageAmps.ShortName = DummyT._("Imom");

            outputSumUsageWatts = Outputs.SingleOrDefault(c => c.Name == "SumUsageWatts") ?? AddOutputPort(null, "SumUsageWatts");
            outputSumUsageWatts.ShortName = DummyT._("Pmom");

        }

        private void setPowerSourceInternal()
        {
            PowerSource = GetPowerSource(inputPowerSource.Value);
        }

        private static PowerSource GetPowerSource(Object newValue)
        {
            // Null, empty or whitespace-only input gives null. For "12", the number lookup is
            // tried first; if no source has number 12, "12" is then tried as an ID and finally as
            // a name. Text that does not convert to a number skips the number lookup.
            String val = newValue == null ? String.Empty : newValue.ToString();
            if (!String.IsNullOrWhiteSpace(val))
            {
                UInt32? num = val.TryConvertToUInt32();
                if (num != null)
                {
                    PowerSource user = ElectricityManager.getInstance().GetPowerSourceByNumber(num.Value);
                    if (user != null)
                        return user;
                }

                PowerSource rst = ElectricityManager.getInstance().GetPowerSourceByID(val);
                if (rst != null)
                    return rst;

                // A name match returns the first source found, or null when no source matches.
                rst = ElectricityManager.getInstance().PowerSources.FirstOrDefault(c => val.EqualsIgnoreCase(c.Name));
                return rst;
            }
            return null;
        }

        protected override void DisposeHook()
        {
            base.DisposeHook();

            AssignEvents(false);
        }

        /// <summary>
        /// The handlers are always removed first, so calling this twice with true never attaches
        /// them twice. Calling it with false only detaches them.
        /// </summary>
        private void AssignEvents(Boolean register)
        {
            ElectricityManager instance = ElectricityManager.getInstance();

            instance.PowerSourceChanged -= Manager_PowerSourceChanged;
            instance.PowerSourceConsumptionChanged -= Manager_PowerSourceConsumptionChanged;

            if (register)
            {
                instance.PowerSourceChanged += Manager_PowerSourceChanged;
                instance.PowerSourceConsumptionChanged += Manager_PowerSourceConsumptionChanged;
            }
        }

        #region Value forwarding

        private PowerSource powerSource;

        private PowerSource PowerSource
        {
            get
            {
                return powerSource;
            }
            set
            {
                // Assigning the source already held does nothing. Only a different source,
                // including a change to or from null, rewrites the outputs.
                if (powerSource != value)
                {
                    powerSource = value;

                    // Each setter writes its port. With a null source, every output is set to
                    // null.
                    setOutputID();
                    setOutputName();
                    setOutputNumber();
                    setOutputVoltage();
                    setOutputPossibleAmps();
                    setOutputPossibleWatts();
                    setOutputSumUsageAmps();
                    setOutputSumUsageWatts();
                }
            }
        }

        private Boolean setOutputID()
        {
            if (outputID == null)
                return false;

            // Unlike the other setters, ID is written without comparing first. It returns true
            // whenever the port exists.
            outputID.Value = powerSource?.ID;

            return true;
        }

        private Boolean setOutputName()
        {
            if (outputName == null)
                return false;

            // Returns false when the port already holds this value, so callers can tell whether
            // anything changed and skip a process request.
            if (Object.Equals(outputName.Value, powerSource?.Name))
                return false;

            outputName.Value = powerSource?.Name;

            return true;
        }

        private Boolean setOutputNumber()
        {
            if (outputNumber == null)
                return false;

            if (Object.Equals(outputNumber.Value, powerSource?.Number))
                return false;

            outputNumber.Value = powerSource?.Number;

            return true;
        }

        private Boolean setOutputVoltage()
        {
            if (outputVoltage == null)
                return false;

            if (Object.Equals(outputVoltage.Value, powerSource?.Voltage))
                return false;

            outputVoltage.Value = powerSource?.Voltage;

            return true;
        }

        private Boolean setOutputPossibleAmps()
        {
            if (outputPossibleAmps == null)
                return false;

            if (Object.Equals(outputPossibleAmps.Value, powerSource?.PossibleAmps))
                return false;

            outputPossibleAmps.Value = powerSource?.PossibleAmps;

            return true;
        }

        private Boolean setOutputPossibleWatts()
        {
            if (outputPossibleWatts == null)
                return false;

            if (Object.Equals(outputPossibleWatts.Value, powerSource?.PossibleWatts))
                return false;

            outputPossibleWatts.Value = powerSource?.PossibleWatts;

            return true;
        }

        private Boolean setOutputSumUsageAmps()
        {
            if (outputSumUsageAmps == null)
                return false;

            // Compares with Object.Equals, so boxed numbers count as equal by value and not by
            // reference.
            if (Object.Equals(outputSumUsageAmps.Value, powerSource?.SumUsageAmps))
                return false;

            outputSumUsageAmps.Value = powerSource?.SumUsageAmps;

            return true;
        }

        private Boolean setOutputSumUsageWatts()
        {
            if (outputSumUsageWatts == null)
                return false;

            if (Object.Equals(outputSumUsageWatts.Value, powerSource?.SumUsageWatts))
                return false;

            outputSumUsageWatts.Value = powerSource?.SumUsageWatts;

            return true;
        }

        #region External event

        private void Manager_PowerSourceConsumptionChanged(IMessage message)
        {
            // Reacts only to messages whose UniqueID matches the ID of the current source. The
            // non-short-circuit | makes both setters run. With ||, the watts output would stay
            // stale whenever the amps output had changed.
            if (message.UniqueID == PowerSource?.ID)
                if (setOutputSumUsageAmps() | setOutputSumUsageWatts())
                    OnProcessRequested();
        }

        private void Manager_PowerSourceChanged(IMessage message)
        {
            // Re-resolves because the change may alter which source the input text matches, for
            // example after a renumbering or renaming.
            PowerSource newVal = GetPowerSource(inputPowerSource?.Value);

            if (PowerSource != newVal)
            {
                // The setter rewrites all eight outputs. One process request then covers them all.
                PowerSource = newVal;
                OnProcessRequested();
            }
            else if (setOutputName() | setOutputNumber() | setOutputVoltage() | setOutputPossibleAmps() | setOutputPossibleWatts())
                OnProcessRequested();
        }

        #endregion External event

        #endregion Value forwarding
    }
}
