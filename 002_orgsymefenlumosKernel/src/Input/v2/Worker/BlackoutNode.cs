/*
 * Exposes the device manager's global blackout flag as a graph node. A bool written to the Enabled
 * input sets the flag, and the Enabled output mirrors it. While the node is in a graph it listens
 * to BlackoutChanged, copies the flag to the output and requests processing only when the output
 * actually changed.
 */
using System;
using System.Linq;
using org.symefen.lumos.Kernel.Project;
using LumosLIB.Kernel.Log;
using LumosLIB.Tools.I18n;

namespace org.symefen.lumos.Kernel.Input.v2.Worker
{
    public class BlackoutNode : AbstractNode
    {
        private static readonly ILumosLog log = LumosLogger.getInstance(typeof(BlackoutNode));
        public static readonly string NAME = DummyT._("Blackout");
        public static readonly string BLACKOUT_TYPE = "__Blackout";

        private IGraphNodeOutputPort outputEnabled;
        private IGraphNodeInputPort inputEnabled;

        /// <summary>
        /// Copies the manager's Blackout flag to the output port and reports whether anything
        /// changed. It returns false before the ports exist or when the value already matches, so
        /// callers skip redundant processing.
        /// </summary>
        private bool setOutputEnabled()
        {
            if (outputEnabled == null)
                return false;


            var manager = (DeviceManager)DeviceManager.getInstance();

            if (object.Equals(outputEnabled.Value, manager.Blackout))
                return false;


            outputEnabled.Value = manager.Blackout;
            return true;
        }

        private void setInputEnabled()
        {
            var manager = (DeviceManager)DeviceManager.getInstance();

            // Values that don't convert to a bool give null and leave the flag as it was.
            var enabled = AbstractNode.ConvertToBoolResult(inputEnabled.Value);
            if (enabled != null)
                manager.Blackout = (bool)enabled;

        }

        public BlackoutNode(GraphNodeID id) : base(id, BLACKOUT_TYPE, KnownCategories.GENERALS)
        {
            Name = NAME;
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

        public override void AddDefaultPorts()
        {
            // Reuses an existing port named Enabled, such as one restored with the node, and only
            // creates a new port when none is found.
            inputEnabled = Inputs.SingleOrDefault(c => c.Name == "Enabled") ?? AddInputPort(null, "Enabled");
            inputEnabled.ShortName = DummyT._("Enabled");
            inputEnabled.ShowAsParameter = false;
            inputEnabled.DefaultParameterType = typeof(bool);
            inputEnabled.InputValueChanged += (sender, value) => { setInputEnabled(); };

            outputEnabled = Outputs.SingleOrDefault(c => c.Name == "Enabled") ?? AddOutputPort(null, "Enabled");
            outputEnabled.ShortName = DummyT._("Enabled");


            // Seeds the output with the current flag so it is correct before any change event
            // arrives.
            setOutputEnabled();
        }

        protected override void DisposeHook()
        {
            base.DisposeHook();
            AssignEvents(false);
        }

        private void AssignEvents(bool register)
        {
            var devMan = (DeviceManager)DeviceManager.getInstance();
            // Unsubscribing first means repeated registration never attaches the handler twice,
            // and passing false simply detaches it.
            devMan.BlackoutChanged -= BlackoutChanged;

            if (register)
            {
                devMan.BlackoutChanged += BlackoutChanged;
            }
        }

        private void BlackoutChanged(object sender, EventArgs e)
        {
            // Processing is requested only when the output value really moved, not on every
            // notification.
            if (setOutputEnabled())
                OnProcessRequested();
        }
    }
}
