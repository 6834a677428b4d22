/*
 * Connects the graph to the manual beat provider. The Enabled input switches the provider on or
 * off, and the Beat input fires beats. The outputs report the enabled state, a running beat count,
 * and the provider's interval in milliseconds, seconds, Hz and BPM. AddDefaultPorts creates or
 * reuses the ports and seeds them from the provider. AssignEvents keeps the node subscribed to the
 * provider's Beat, EnabledChanged and IntervalChanged events from joining a graph until removal or
 * disposal. Each handler rewrites the affected outputs, then requests a processing pass.
 */
using System;
using System.Linq;
using LumosLIB.Kernel.Log;
using org.symefen.lumos.Kernel.Beat;
using LumosLIB.Tools;
using LumosLIB.Tools.I18n;
using org.symefen.lumos.Kernel.Master;
using org.symefen.lumos.Kernel.Messaging.Message;
using org.symefen.lumos.Kernel.Messaging;


namespace org.symefen.lumos.Kernel.Input.v2.Worker
{
	public class ManualBeatNode : AbstractNode
    {
        #region Constants

        private static readonly ILumosLog log = LumosLogger.getInstance(typeof(ManualBeatNode));

        public static readonly string NAME = DummyT._("Manual Beat");
        public static readonly string MANUALBEAT_TYPE = "__ManualBeat";

        #endregion

        #region Fields

        IGraphNodeOutputPort
            outputEnabled,
            outputS,
            outputMS,
            outputBPM,
            outputHZ,
            outputBeat;

        IGraphNodeInputPort inputEnabled,
            inputBeat;

        /// <summary>
        /// Counts the Beat events this node has received from the provider and is published on the
        /// Beat output. It starts at zero for each instance.
        /// </summary>
        ulong beatValue = 0;

        /// <summary>
        /// Holds the largest numeric Beat input accepted so far; a numeric input fires a beat only
        /// when it exceeds this value.
        /// </summary>
        ulong inputBeatValue = 0;

        #endregion

        #region Constructor

        public ManualBeatNode(GraphNodeID id)
            : base(id, MANUALBEAT_TYPE, KnownCategories.GENERALS)
        {
            Name = NAME;
        }

        #endregion

        #region Methods

        private void setInputaEnabled()
        {
			// An unconvertible input gives null and leaves the provider unchanged. The Enabled
			// output is not set here; it follows through the provider's EnabledChanged event.
			bool? result = ConvertToBoolResult(inputEnabled.Value);
			if (result.HasValue) ManualBeatProvider.getInstance().Enabled = result.Value;
        }

        private void setInputaBeat()
        {
			// Numeric inputs act as a counter. With inputBeatValue at 4, an input of 5 fires a
			// beat and stores 5. A repeated 5 or a lower 3 skips this branch and falls through to
			// the boolean check below.
			if (inputBeat.Value.IsNumeric())
            {
				var val = inputBeat.Value.TryConvertToUInt64();
                if (val.HasValue && (inputBeatValue < val))
                {
                    ManualBeatProvider.getInstance().DoBeat();
                    inputBeatValue = val.Value;
                    return;
                }
            }

            // A non-numeric input, or a numeric one that did not advance the counter, fires a beat
            // only if it converts to true.
            if (ConvertToBoolResult(inputBeat.Value) == true)
                ManualBeatProvider.getInstance().DoBeat();
        }

        protected override void OnAddedToGraph()
        {
            base.OnAddedToGraph();

            AssignEvents(true);
        }

        protected override void OnRemovedFromGraph()
        {
            base.OnRemovedFromGraph();

            AssignEvents(false);
        }

        /// <summary>
        /// Ports are looked up by name and reused if present, otherwise created. SingleOrDefault
        /// throws on duplicate names.
        /// </summary>
        public override void AddDefaultPorts()
        {
            // Inputs

            inputEnabled = Inputs.SingleOrDefault(c => c.Name == "Enabled") ?? AddInputPort(null, "Enabled");
            inputEnabled.ShortName = DummyT._("Enabled");
            inputEnabled.ShowAsParameter = false;

            inputEnabled.InputValueChanged += (GraphNodePortID sender, object value) =>
            {
                setInputaEnabled();
            };

            inputBeat = Inputs.SingleOrDefault(c => c.Name == "Beat") ?? AddInputPort(null, "Beat");
            inputBeat.ShortName = DummyT._("Beat");
            inputBeat.DefaultParameterType = typeof(double);
            inputBeat.InputValueChanged += (GraphNodePortID sender, object value) =>
            {
                setInputaBeat();
            };

            // Outputs

            outputEnabled = Outputs.SingleOrDefault(c => c.Name == "Enabled") ?? AddOutputPort(null, "Enabled");
            outputEnabled.ShortName = "Enabled";
            outputEnabled.Value = ManualBeatProvider.getInstance().Enabled;

            outputS = Outputs.SingleOrDefault(c => c.Name == "s") ?? AddOutputPort(null, "s");
            outputS.ShortName = "s";

            outputMS = Outputs.SingleOrDefault(c => c.Name == "ms") ?? AddOutputPort(null, "ms");
            outputMS.ShortName = "ms";

            outputBPM = Outputs.SingleOrDefault(c => c.Name == "BPM") ?? AddOutputPort(null, "BPM");
            outputBPM.ShortName = DummyT._("BPM");

            outputHZ = Outputs.SingleOrDefault(c => c.Name == "Hz") ?? AddOutputPort(null, "Hz");
            outputHZ.ShortName = DummyT._("Hz");

            outputBeat = Outputs.SingleOrDefault(c => c.Name == "Beat") ?? AddOutputPort(null, "Beat");
            outputBeat.ShortName = DummyT._("Beat");
            outputBeat.Value = beatValue;

            // The interval is in milliseconds; the seconds output divides by 1000, so 500 ms gives
            // 0.5 s. Hz and BPM are derived from the same value through TimeTools.
            double interval = ManualBeatProvider.getInstance().Interval;

            outputMS.Value = interval;
            outputHZ.Value = TimeTools.HertzFromMilliseconds(interval);
            outputBPM.Value = TimeTools.BPMFromMilliseconds(interval);
            outputS.Value = interval / 1000.0;
        }

        protected override void DisposeHook()
        {
            base.DisposeHook();
            AssignEvents(false);
        }

        private void AssignEvents(bool register)
        {
            var mbp = ManualBeatProvider.getInstance();

            // Unsubscribing all three handlers first keeps exactly one subscription after repeated
            // registration and makes unregistering harmless.
            mbp.Beat -= Mbp_Beat;
            mbp.EnabledChanged -= Mbp_EnabledChanged;
            mbp.IntervalChanged -= Mbp_IntervalChanged;

            if (register)
            {
                mbp.Beat += Mbp_Beat;
                mbp.EnabledChanged += Mbp_EnabledChanged;
                mbp.IntervalChanged += Mbp_IntervalChanged;
            }
        }

        private void Mbp_Beat(object sender, EventArgs e)
        {
            // The count advances once for every Beat event raised by the provider.
            beatValue++;
            outputBeat.Value = beatValue;

            OnProcessRequested();
        }

        private void Mbp_EnabledChanged(object sender, EventArgs e)
        {
            // The state is read back from the provider, because the plain EventArgs carry no
            // value.
            outputEnabled.Value = ManualBeatProvider.getInstance().Enabled;
            OnProcessRequested();
        }

        private void Mbp_IntervalChanged(object sender, EventArgs e)
        {
            // Recomputes all four interval outputs with the same conversions as AddDefaultPorts so
            // they stay consistent with each other.
            var value = ManualBeatProvider.getInstance().Interval;

            outputMS.Value = value;
            outputHZ.Value = TimeTools.HertzFromMilliseconds(value);
            outputBPM.Value = TimeTools.BPMFromMilliseconds(value);
            outputS.Value = value / 1000.0;

            OnProcessRequested();
        }

        #endregion
    }
}
