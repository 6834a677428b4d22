/*
 * Exposes the DMX output universe's freeze flag as a graph node. A bool on the Enabled input
 * freezes or unfreezes the output, and the Enabled output mirrors the flag. While the node sits in
 * a graph it subscribes to FreezeChanged, copies the flag to the output and asks for processing
 * only when the output value actually changes.
 */
using System;
using System.Linq;
using org.symefen.lumos.Kernel.DMX;
using org.symefen.lumos.Kernel.Messaging.Message;
using org.symefen.lumos.Kernel.Project;
using LumosLIB.Kernel.Log;
using LumosLIB.Tools.I18n;

namespace org.symefen.lumos.Kernel.Input.v2.Worker
{
    public class FreezeNode : AbstractNode
    {
        private static readonly ILumosLog log = LumosLogger.getInstance(typeof(FreezeNode));
        public static readonly string NAME = DummyT._("Freeze");
        public static readonly string FREEZE_TYPE = "__Freeze";

        private IGraphNodeOutputPort outputEnabled;
        private IGraphNodeInputPort inputEnabled;

        /// <summary>
        /// Writes DMXOutputFreezed to the output port and returns true only if the port held a
        /// different value. It returns false before AddDefaultPorts has created the port.
        /// </summary>
        private bool setOutputEnabled()
        {
            if (outputEnabled == null)
                return false;


            if (object.Equals(outputEnabled.Value, DMXOutputUniverse.getInstance().DMXOutputFreezed))
                return false;


            outputEnabled.Value = DMXOutputUniverse.getInstance().DMXOutputFreezed;
            return true;
        }

        private void setInputEnabled()
        {
            // A null result, from an input that isn't convertible to bool, leaves the freeze state
            // untouched.
            var enabled = AbstractNode.ConvertToBoolResult(inputEnabled.Value);
            if (enabled != null)
                DMXOutputUniverse.getInstance().DMXOutputFreezed = (bool)enabled;
        }

        public FreezeNode(GraphNodeID id) : base(id, FREEZE_TYPE, KnownCategories.GENERALS)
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

            // Looks up an existing port named Enabled first, such as one loaded with the node, so
            // ports are not duplicated.
            inputEnabled = Inputs.SingleOrDefault(c => c.Name == "Enabled") ?? AddInputPort(null, "Enabled");
            inputEnabled.ShortName = DummyT._("Enabled");
            inputEnabled.ShowAsParameter = false;
            inputEnabled.DefaultParameterType = typeof (bool);
            inputEnabled.InputValueChanged += (sender, value) => { setInputEnabled(); };

            outputEnabled = Outputs.SingleOrDefault(c => c.Name == "Enabled") ?? AddOutputPort(null, "Enabled");
            outputEnabled.ShortName = DummyT._("Enabled");

            // Initializes the output from the current freeze state before any FreezeChanged
            // notification.
            setOutputEnabled();

        }

        protected override void DisposeHook()
        {
            base.DisposeHook();
            AssignEvents(false);
        }

        private void AssignEvents(bool register)
        {
            var devMan = (DeviceManager) DeviceManager.getInstance();
            // Detaching before attaching keeps at most one subscription from this node, however
            // often it is added.
            DMXOutputUniverse.getInstance().FreezeChanged -= FreezeChanged;

            if (register)
            {
                DMXOutputUniverse.getInstance().FreezeChanged += FreezeChanged;
            }
        }

        /// <summary>
        /// The message contents are ignored; the current flag is read again from the universe
        /// instead.
        /// </summary>
        private void FreezeChanged(IMessage message)
        {
            if (setOutputEnabled())
                OnProcessRequested();
        }
    }
}
