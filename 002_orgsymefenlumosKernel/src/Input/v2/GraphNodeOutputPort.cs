/*
 * Output port that raises ValueChanged only while Parent.Parent reports ActiveForProcess. When it
 * is inactive, a change made outside initialization is marked dirty and replayed when
 * ParentActiveForProcessChanged runs. Handler exceptions are logged and reported as a false
 * return.
 */
using System;
using LumosLIB.Kernel.Log;

namespace org.symefen.lumos.Kernel.Input.v2 {
	public sealed class GraphNodeOutputPort : AbstractGraphNodePort, IGraphNodeOutputPort {
		public event Action<GraphNodePortID, object> ValueChanged;

		private bool _outputDirty = false;
		private static readonly ILumosLog log = LumosLogger.getInstance(typeof(GraphNodeOutputPort));

		public GraphNodeOutputPort(GraphNodePortID id, string name, object initialValue = null) : base(id, name ?? "Output", initialValue) {
		}

		public override void ParentActiveForProcessChanged() {
			if (_outputDirty) OnValueChanged();
		}

		protected override bool OnValueChanged() {
			if (Parent?.Parent?.ActiveForProcess != true) {
				if (InitState != PortInitStates.Initializing) _outputDirty = true;
				return false;
			} else {
				try {
					// The flag is cleared first, so a failing handler is not retried on the next
					// activation change.
					_outputDirty = false;
					if (ValueChanged != null) ValueChanged(ID, Value);
					return true;
				} catch (Exception ex) {
					log.Error("Error in ValueChanged", ex);
					return false;
				}
			}
		}

		public override void Dispose() {
			base.Dispose();
			ValueChanged = null;
		}

	}
}
