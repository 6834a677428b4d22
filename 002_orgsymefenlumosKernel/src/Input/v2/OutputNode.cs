/*
 * Graph node that forwards the value arriving on its input port to an attached IInputSink.
 * Replacing the sink or disposing the node first sends null to the old sink. A sink implementing
 * IUpdateSink gets an extra Update input, and a true value there resends the current port value to
 * the sink.
 */
using System.Linq;
using org.symefen.lumos.src.Kernel.Input.v2;

namespace org.symefen.lumos.Kernel.Input.v2 {
	public class OutputNode : AbstractNode {
		private IInputSink sink;
		private readonly IGraphNodeInputPort port;

		public OutputNode(GraphNodeID id, GraphNodePortID? pid = null, string lastSinkId = null) : base(id, InputOutputNodeFactory.OUTPUT_TYPE) {
			// A null name makes the Name getter fall back to the sink's display name, or to
			// "Empty" when there is no sink.
			Name = null;
			port = AddInputPort(pid, "Output Sink");
			port.CategoryFunc = () => Sink?.Category;
			port.InputValueChanged += HandleValueProducedEvent;
			LastSinkID = lastSinkId;
		}

		public OutputNode(GraphNodeID id, GraphNodePortID? pid, GraphNodePortID? upid, string lastSinkId) : this(id, pid, lastSinkId) {
			AddInputPort(upid, "Update").InputValueChanged += HandleUpdateEvent;
		}

		public override void AddDefaultPorts() {
			//do nothing here
		}

		public override string Name {
			get { return base.Name ?? (Sink != null ? Sink.DisplayName : "Empty"); }
			set { base.Name = value; }
		}

		public bool IsNameSet {
			get { return base.Name != null; }
		}

		public string LastSinkID { get; private set; }

		public IInputSink Sink {
			get { return sink; }
			set {
				// Reassigning the same sink does nothing, so it is not cleared and OnNodeChanged
				// is not called.
				if (sink == value) return;
				if (sink != null) {
					sink.UpdateValue(null);
				}
				sink = value;
				if (sink != null) {
					LastSinkID = sink.ID;
					// The current value is pushed only when the parent is active; otherwise the
					// sink waits for the next input event.
					if (Parent != null && Parent.ActiveForProcess)
						sink.UpdateValue(port.Value);
				}
				if (sink is IUpdateSink) {
					// An existing Update port is reused, so switching between update sinks adds no
					// duplicates; SingleOrDefault throws if more than one port is named Update.
					var port = Inputs.SingleOrDefault(c => c.Name == "Update");
					if (port == null) {
						port = AddInputPort(null, "Update");
						port.ShortName = "Update";
						port.InputValueChanged += HandleUpdateEvent;
					}
				}
				OnNodeChanged();
			}
		}

		private void HandleValueProducedEvent(GraphNodePortID id, object value) {
			Sink?.UpdateValue(value);
		}

		private void HandleUpdateEvent(GraphNodePortID id, object value) {
			// Only a conversion that yields true triggers a resend; null or false results are
			// ignored.
			var b = ConvertToBoolResult(value);
			if (b.HasValue && b.Value) Sink?.UpdateValue(port.Value);
		}

		protected override void DisposeHook() {
			base.DisposeHook();
			// Going through the setter sends null to the current sink before dropping it.
			Sink = null;
		}

		protected override bool AddInputParameters {
			get { return false; }
		}
	}
}
