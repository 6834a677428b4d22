/*
 * Four input class providers expose lighting masters to the input graph. The grand master has no
 * backing items, while the group, speed and parameter masters take their items from the
 * MasterManager singleton. Each constructor hands the base a fixed GUID string, the node's NAME
 * and a template node built on GraphNodeID.Empty. Except for the grand master, each also passes
 * selectors that read an item's ID and name. The three item-backed providers subscribe to
 * MasterManager.MasterChanged and call OnClassChanged for their own master kinds when the message
 * type is not CHANGED. Port types are resolved by name, checking the input side before the output
 * side.
 */
using System.Collections.Generic;
using org.symefen.lumos.Kernel.Input.v2.Worker;
using org.symefen.lumos.Kernel.Master;
using org.symefen.lumos.Kernel.Messaging;
using org.symefen.lumos.Kernel.Messaging.Message;
using LumosLIB.Kernel;
using LumosLIB.Tools.I18n;

namespace org.symefen.lumos.Kernel.Input.v2.InputClass {
	/// <summary>
	/// Has no kernel items, so null is passed for both the ID selector and the name selector.
	/// </summary>
	internal class GrandMasterInputClass : AbstractInputClassProvider<GrandMasterNode, object> {
		public GrandMasterInputClass() : base("{5b26c977-045d-4bef-9a50-ddd40f2a9937}", GrandMasterNode.NAME, new GrandMasterNode(GraphNodeID.Empty), null, null) {
		}

		/// <summary>
		/// Nests the base category for the item under a new category labelled through DummyT._ with
		/// "Master". The parameter holds the single item being categorised.
		/// </summary>
		protected override ParameterCategory CreateCategoryFromItem(object list) {
			ParameterCategory masterClass = base.CreateCategoryFromItem(list);
			ParameterCategory category = new ParameterCategory(DummyT._("Master"), masterClass);
			return category;
		}

		/// <summary>
		/// Returns null rather than an item collection, in line with the null selectors given to
		/// the base.
		/// </summary>
		protected override IEnumerable<object> FetchKernelTypes {
			get { return null; }
		}

		/// <summary>
		/// A non-null input port name means the element is an input: "Fader Value" carries a number
		/// and any other input is a trigger. A null input name falls through to the output side.
		/// There a null name gives NONE and every named output is SINGLE.
		/// </summary>
		public override EWellKnownInputType GetAutoGraphIOType(IGraphNode node, IInputElement element) {
			string portname = this.GetInputPortName(node, element);
			switch (portname) {
				case "Fader Value":
					return EWellKnownInputType.SINGLE;
				case null:
					break;
				default:
					return EWellKnownInputType.TRIGGER;
			}
			portname = this.GetOutputPortName(node, element);
			switch (portname) {
				case null:
					return EWellKnownInputType.NONE;
				default:
					return EWellKnownInputType.SINGLE;
			}
		}
	}


	internal class GroupMasterInputClass : AbstractInputClassProvider<GroupMasterNode, DeviceGroupIntensityMaster> {
		public GroupMasterInputClass() : base("{a9a7929f-5b6f-4fa8-be80-00c33cc1cc7b}", GroupMasterNode.NAME, new GroupMasterNode(GraphNodeID.Empty), (c) => c.DeviceGroupID, (c) => c.Name) {
			MasterManager.getInstance().MasterChanged += GroupMasterInputClass_MasterChanged;
		}

		private void GroupMasterInputClass_MasterChanged(IMessage message) {
			// Reacts only to master types other than grand, speed and parameter masters, and skips
			// CHANGED messages. A plain CHANGED message on an existing master therefore never
			// reaches OnClassChanged.
			if (message is MasterChangedMessage msg && msg.MasterType != MasterChangedMessage.EMasterChangeType.GRANDMASTER && msg.MasterType != MasterChangedMessage.EMasterChangeType.SPEED && msg.MasterType != MasterChangedMessage.EMasterChangeType.PARAMETER && msg.Type != AbstractChangedMessage.EChangeType.CHANGED) {
				OnClassChanged();
			}
		}

		protected override ParameterCategory CreateCategoryFromItem(DeviceGroupIntensityMaster list) {
			ParameterCategory masterClass = base.CreateCategoryFromItem(list);
			ParameterCategory category = new ParameterCategory(DummyT._("Master"), masterClass);
			return category;
		}

		protected override IEnumerable<DeviceGroupIntensityMaster> FetchKernelTypes {
			// Items are read from the Values of MasterManager's GroupMaster collection at the time
			// of each call.
			get { return MasterManager.getInstance().GroupMaster.Values; }
		}

		/// <summary>
		/// Same as the grand master, except that the "DeviceGroup ID" and "Name" outputs are TEXT,
		/// matching the two selectors given to the base.
		/// </summary>
		public override EWellKnownInputType GetAutoGraphIOType(IGraphNode node, IInputElement element) {
			string portname = this.GetInputPortName(node, element);
			switch (portname) {
				case "Fader Value":
					return EWellKnownInputType.SINGLE;
				case null:
					break;
				default:
					return EWellKnownInputType.TRIGGER;
			}
			portname = this.GetOutputPortName(node, element);
			switch (portname) {
				case "DeviceGroup ID":
				case "Name":
					return EWellKnownInputType.TEXT;
				case null:
					return EWellKnownInputType.NONE;
				default:
					return EWellKnownInputType.SINGLE;
			}
		}
	}

	internal class SpeedMasterInputClass : AbstractInputClassProvider<SpeedMasterNode, SpeedMaster> {
		public SpeedMasterInputClass() : base("{df6a93b5-255c-4749-bb7b-532d1e5dc95e}", SpeedMasterNode.NAME, new SpeedMasterNode(GraphNodeID.Empty), (c) => c.ID, (c) => c.Name) {
			MasterManager.getInstance().MasterChanged += SpeedMasterInputClass_MasterChanged;
		}

		private void SpeedMasterInputClass_MasterChanged(IMessage message) {
			// Only speed-master messages whose type is not CHANGED signal a class change.
			if (message is MasterChangedMessage msg && msg.MasterType == MasterChangedMessage.EMasterChangeType.SPEED && msg.Type != AbstractChangedMessage.EChangeType.CHANGED) {
				OnClassChanged();
			}
		}

		protected override ParameterCategory CreateCategoryFromItem(SpeedMaster list) {
			ParameterCategory masterClass = base.CreateCategoryFromItem(list);
			ParameterCategory category = new ParameterCategory(DummyT._("Master"), masterClass);
			return category;
		}

		protected override IEnumerable<SpeedMaster> FetchKernelTypes {
			get { return MasterManager.getInstance().SpeedMaster; }
		}

		/// <summary>
		/// The input side works as for the other masters. The "ID" and "Name" outputs are TEXT and
		/// other named outputs are SINGLE.
		/// </summary>
		public override EWellKnownInputType GetAutoGraphIOType(IGraphNode node, IInputElement element) {
			string portname = this.GetInputPortName(node, element);
			switch (portname) {
				case "Fader Value":
					return EWellKnownInputType.SINGLE;
				case null:
					break;
				default:
					return EWellKnownInputType.TRIGGER;
			}
			portname = this.GetOutputPortName(node, element);
			switch (portname) {
				case "ID":
				case "Name":
					return EWellKnownInputType.TEXT;
				case null:
					return EWellKnownInputType.NONE;
				default:
					return EWellKnownInputType.SINGLE;
			}
		}
	}

	internal class ParameterMasterInputClass : AbstractInputClassProvider<ParameterMasterNode, ParameterMaster> {
		public ParameterMasterInputClass() : base("{86194292-542d-4086-8d57-3c1f232349f3}", ParameterMasterNode.NAME, new ParameterMasterNode(GraphNodeID.Empty), (c) => c.ID, (c) => c.Name) {
			MasterManager.getInstance().MasterChanged += ParameterMasterInputClass_MasterChanged;
		}

		private void ParameterMasterInputClass_MasterChanged(IMessage message) {
			// Mirrors the speed master handler, but for PARAMETER messages.
			if (message is MasterChangedMessage msg && msg.MasterType == MasterChangedMessage.EMasterChangeType.PARAMETER && msg.Type != AbstractChangedMessage.EChangeType.CHANGED) {
				OnClassChanged();
			}
		}

		protected override ParameterCategory CreateCategoryFromItem(ParameterMaster list) {
			ParameterCategory masterClass = base.CreateCategoryFromItem(list);
			ParameterCategory category = new ParameterCategory(DummyT._("Master"), masterClass);
			return category;
		}

		protected override IEnumerable<ParameterMaster> FetchKernelTypes {
			get { return MasterManager.getInstance().ParameterMaster; }
		}

		public override EWellKnownInputType GetAutoGraphIOType(IGraphNode node, IInputElement element) {
			string portname = this.GetInputPortName(node, element);
			switch (portname) {
				case "Fader Value":
					return EWellKnownInputType.SINGLE;
				case null:
					break;
				default:
					return EWellKnownInputType.TRIGGER;
			}
			portname = this.GetOutputPortName(node, element);
			switch (portname) {
				case "ID":
				case "Name":
					return EWellKnownInputType.TEXT;
				case null:
					return EWellKnownInputType.NONE;
				default:
					return EWellKnownInputType.SINGLE;
			}
		}
	}
}
