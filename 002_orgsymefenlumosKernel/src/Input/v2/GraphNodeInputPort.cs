/*
 * Input port that passes value changes to InputValueChanged subscribers only while Parent.Parent
 * reports ActiveForProcess. When it is inactive, a change made outside initialization is marked
 * dirty. ParentActiveForProcessChanged then replays that change through OnValueChanged, so the
 * event fires only once processing is active again. The declared type comes from an explicit
 * setting or from the first non-null value assigned.
 */
using System;
using LumosLIB.Kernel.Log;

namespace org.symefen.lumos.Kernel.Input.v2 {
	public sealed class GraphNodeInputPort : AbstractGraphNodePort, IGraphNodeInputPort {
		private Type _type;
		public event Action<GraphNodePortID, object> InputValueChanged;
		public bool ShowAsParameter { get; set; } = true;
		private bool _inputDirty = false;
		private static readonly ILumosLog log = LumosLogger.getInstance(typeof(GraphNodeInputPort));

		public GraphNodeInputPort(GraphNodePortID id, string name) : base(id, name ?? "Input") {
		}

		public Type DefaultParameterType {
			// An explicit or captured type takes precedence; otherwise this is the current value's
			// runtime type, or null when Value is null.
			get { return _type ?? Value?.GetType(); }
			set { _type = value; }
		}

		public override object Value {
			get {
				return base.Value;
			}
			set {
				// Only the first non-null assignment captures the type, so later values of another
				// type leave it unchanged.
				if (_type == null && value != null) _type = value.GetType();
				base.Value = value;
			}
		}

		public override void InitAfterLoadOrCreate(bool load) {
			base.InitAfterLoadOrCreate(load);
			// Fires regardless of the active state, so the value set during initialization still
			// reaches subscribers.
			FireInputValueChangedEvent();
		}

		public override void Dispose() {
			base.Dispose();
			InputValueChanged = null;
		}

		public override void ParentActiveForProcessChanged() {
			if (_inputDirty) OnValueChanged();
		}

		protected override bool OnValueChanged() {
			if (Parent?.Parent?.ActiveForProcess != true) {
				// Changes during initialization are not marked dirty because InitAfterLoadOrCreate
				// fires the event afterwards anyway.
				if (InitState != PortInitStates.Initializing) _inputDirty = true;
				return false;
			} else return FireInputValueChangedEvent();
		}


		private bool FireInputValueChangedEvent() {
			try {
				// The flag is cleared before the handlers run, so a throwing subscriber is logged
				// and returns false but is not replayed.
				_inputDirty = false;
				if (InputValueChanged != null) InputValueChanged(ID, Value);
				return true;
			} catch (Exception ex) {
				log.Error("Error in InputValueChanged", ex);
				return false;
			}
		}
	}
}
