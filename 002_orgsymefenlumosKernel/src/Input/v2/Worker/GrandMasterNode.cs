/*
 * Bridges the intensity master into the node graph. Input ports push a fader value and Flash,
 * Stomp, FULL and BLACK commands into the master from MasterManager, and output ports mirror its
 * master intensity and fader value. AddDefaultPorts wires each input's change event to a setter.
 * AssignEvents subscribes to the master's MasterChanged notifications while the node is in a
 * graph. When an intensity change arrives, both outputs are refreshed, and processing is requested
 * only if one of them actually took a new value, so unchanged values cause no extra graph pass.
 */
using LumosLIB.Kernel;
using LumosLIB.Kernel.Log;
using org.symefen.lumos.Kernel.Input.v2.InputClass;
using org.symefen.lumos.Kernel.Master;
using org.symefen.lumos.Kernel.Messaging;
using org.symefen.lumos.Kernel.Messaging.Message;
using LumosLIB.Tools;
using LumosLIB.Tools.I18n;
using System;
using System.Linq;

namespace org.symefen.lumos.Kernel.Input.v2.Worker
{
    /// <summary>
    /// Holds only port references. Every instance reads and writes the master returned by
    /// MasterManager.getInstance(), so several nodes of this type drive and observe the same
    /// master.
    /// </summary>
    public class GrandMasterNode : AbstractNode, IWrapperGraphNode, IParameterable<GraphNodeParameter>
    {
        #region Constants

        private static readonly ILumosLog log = LumosLogger.getInstance(typeof(GrandMasterNode));

        public static readonly string NAME = DummyT._("Grand Master");
        /// <summary>
        /// Type key passed to the base constructor to identify this node kind.
        /// </summary>
        public static readonly string GRANDMASTER_TYPE = "__GrandMaster";

        #endregion

        #region Fields

        /// <summary>
        /// These ports are assigned in AddDefaultPorts and stay null until then, which the output
        /// setters check for.
        /// </summary>
        IGraphNodeOutputPort
            outputMasterIntensity,
            outputFaderValue;

        IGraphNodeInputPort
            inputFaderValue,
            inputFlash,
            inputStomp,
            inputFull,
            inputBlack;

		#endregion

		#region Members

		public string MemberInputName
		{
			get { return null; }
		}

		public string MemberInputValue
		{
			get { return null; }
		}


		#endregion

		#region Constructor

		public GrandMasterNode(GraphNodeID id)
            : base(id, GRANDMASTER_TYPE, KnownCategories.MASTER)
        {
            Name = NAME;
        }

        #endregion

        #region Method

        /// <summary>
        /// The master is captured once, when the node is constructed. AssignEvents instead asks
        /// MasterManager again each time it subscribes.
        /// </summary>
        private IIntensityMaster GrandMaster = MasterManager.getInstance();

        /// <summary>
        /// set the output port 
        /// </summary>
        /// <returns>true wenn sch der wert geändert hat fals gleich geblieben fehler</returns>
        private bool setOutputMasterIntensity()
        {
            // Returns false when the port does not exist yet or already holds the master's value.
            // This lets MasterChanged tell whether anything new reached the outputs.
            if (outputMasterIntensity == null) return false;
            if (object.Equals(outputMasterIntensity.Value, GrandMaster.MasterIntensity)) return false;
            {
                outputMasterIntensity.Value = GrandMaster.MasterIntensity;
                return true;
            }
        }

        /// <summary>
        /// set the output port 
        /// </summary>
        /// <returns>true wenn sch der wert geändert hat fals gleich geblieben fehler</returns>
        private bool setOutputFaderValue()
        {
            if (outputFaderValue == null) return false;
            if (object.Equals(outputFaderValue.Value, GrandMaster.FaderValue)) return false;
            {
                outputFaderValue.Value = GrandMaster.FaderValue;
                return true;
            }
        }

        private void setInputFaderValue()
        {
            // A value that cannot be converted to a double yields null and is ignored, leaving the
            // master's fader untouched.
            double? result = inputFaderValue.Value.TryConvertToDouble();

            if (GrandMaster != null && result != null)
                GrandMaster.FaderValue = (double)result;
        }

        private void setInputaFlash()
        {
            // Only a boxed bool passes the as-cast, so any other input type gives null and is
            // ignored. The master is written only when the value differs from its current Flash
            // state.
            var value = inputFlash.Value as bool?;
            if (value.HasValue)
				if (GrandMaster != null && !object.Equals(ConvertToBoolResult(value.Value), GrandMaster.Flash))
					GrandMaster.Flash = value.Value;
        }

		private void setInputaStomp()
        {
            // Uses the same rule as Flash: only a bool input that differs from the master's
            // current Stomp state is written.
            var value = inputStomp.Value as bool?;
            if (value.HasValue)
				if (GrandMaster != null && !object.Equals(ConvertToBoolResult(value.Value), GrandMaster.Stomp))
					GrandMaster.Stomp = value.Value;
        }

        private void setInputaFull()
        {
			// Acts as a trigger: only an input that converts to true calls Full. False, null or
			// unconvertible values do nothing.
			if (GrandMaster != null && ConvertToBoolResult(inputFull.Value) == true)
				GrandMaster.Full();
        }

        private void setInputaBlack()
        {
			// Follows the same trigger rule: only a value converting to true calls Black.
			if (GrandMaster != null && ConvertToBoolResult(inputBlack.Value) == true)
				GrandMaster.Black();
        }

        protected override void OnAddedToGraph()
        {
            base.OnAddedToGraph();

            // Starts listening for master changes only once the node is part of a graph.
            AssignEvents(true);
        }

        protected override void OnRemovedFromGraph()
        {
            base.OnRemovedFromGraph();

            AssignEvents(false);
        }

        /// <summary>
        /// Each port is looked up by name and reused if present, otherwise created, so the method
        /// also works on a node whose ports already exist. SingleOrDefault throws if two ports
        /// share the same name.
        /// </summary>
        public override void AddDefaultPorts()
        {
            // Inputs

            inputFaderValue = Inputs.SingleOrDefault(c => c.Name == "Fader Value") ?? AddInputPort(null, "Fader Value");
            inputFaderValue.ShortName = DummyT._("Fader Value");
            inputFaderValue.DefaultParameterType = typeof(double);
            inputFaderValue.InputValueChanged += (GraphNodePortID sender, object value) => { setInputFaderValue(); };

            inputFlash = Inputs.SingleOrDefault(c => c.Name == "Flash") ?? AddInputPort(null, "Flash");
            inputFlash.ShortName = DummyT._("Flash");
            inputFlash.DefaultParameterType = typeof(bool);
            inputFlash.ShowAsParameter = false;
            inputFlash.InputValueChanged += (GraphNodePortID sender, object value) => { setInputaFlash(); };

            inputStomp = Inputs.SingleOrDefault(c => c.Name == "Stomp") ?? AddInputPort(null, "Stomp");
            inputStomp.ShortName = DummyT._("Stomp");
            inputStomp.DefaultParameterType = typeof(bool);
            inputStomp.ShowAsParameter = false;
            inputStomp.InputValueChanged += (GraphNodePortID sender, object value) => { setInputaStomp(); };

            inputFull = Inputs.SingleOrDefault(c => c.Name == "FULL") ?? AddInputPort(null, "FULL");
            inputFull.ShortName = DummyT._("FULL");
            inputFull.DefaultParameterType = typeof(bool);
            inputFull.ShowAsParameter = false;
            inputFull.InputValueChanged += (GraphNodePortID sender, object value) => { setInputaFull(); };

            inputBlack = Inputs.SingleOrDefault(c => c.Name == "BLACK") ?? AddInputPort(null, "BLACK");
            inputBlack.ShortName = DummyT._("BLACK");
            inputBlack.DefaultParameterType = typeof(bool);
            inputBlack.ShowAsParameter = false;
            inputBlack.InputValueChanged += (GraphNodePortID sender, object value) => { setInputaBlack(); };

            // Outputs

            outputMasterIntensity = Outputs.SingleOrDefault(c => c.Name == "Master Intensity") ?? AddOutputPort(null, "Master Intensity");
            outputMasterIntensity.ShortName = DummyT._("Master Intensity");

            outputFaderValue = Outputs.SingleOrDefault(c => c.Name == "Fader Value") ?? AddOutputPort(null, "Fader Value");
            outputFaderValue.ShortName = DummyT._("Fader Value");

            // Seeds both outputs from the master's current state so they hold valid values before
            // any MasterChanged message arrives.
            setOutputFaderValue();
            setOutputMasterIntensity();
        }

        protected override void DisposeHook()
        {
            base.DisposeHook();
            // Also unsubscribes on dispose, covering a node disposed without first being removed
            // from its graph.
            AssignEvents(false);
        }

        private void AssignEvents(bool register)
        {
            var mbp = MasterManager.getInstance();

            // Removing the handler first makes the call idempotent: registering twice leaves a
            // single subscription, and unregistering when not subscribed is harmless.
            mbp.MasterChanged -= MasterChanged;

            if (register)
            {
                mbp.MasterChanged += MasterChanged;
            }
        }

        private void MasterChanged(IMessage message)
        {
            // The direct cast expects every message from this event to be a MasterChangedMessage;
            // any other type throws InvalidCastException.
            var mcmessage = (MasterChangedMessage)message;
            if (mcmessage.MasterType == MasterChangedMessage.EMasterChangeType.INTENSITY)
            {
                bool ChangedValue = false;
                // Both setters run, so both outputs are updated. For example, a changed fader with
                // an equal intensity gives true then false, and one process pass is still
                // requested.
                ChangedValue |= setOutputFaderValue();
                ChangedValue |= setOutputMasterIntensity();
                if (ChangedValue) OnProcessRequested();
            }
        }

        #endregion
    }
}
