/*
 * Exposes the programmer to the input graph as one provider with no backing items, so both
 * selectors and FetchKernelTypes are null.
 */
using org.symefen.lumos.Kernel.Input.v2.Worker;
using LumosLIB.Kernel;
using System.Collections.Generic;

namespace org.symefen.lumos.Kernel.Input.v2.InputClass {
	internal class ProgrammerInputClass : AbstractInputClassProvider<ProgrammerNode, object> {
		public ProgrammerInputClass() : base("{c0c37bd3-4389-41fa-b55a-f4410004df7e}", ProgrammerNode.NAME, new ProgrammerNode(GraphNodeID.Empty), null, null) {
		}

		protected override IEnumerable<object> FetchKernelTypes {
			get { return null; }
		}

		/// <summary>
		/// The clear, Lumos, Nox and Shutter inputs are triggers, "Color" is COLOR and any other
		/// named input is SINGLE. Every output port, and any element with no input name, yields
		/// NONE because the second switch has only a default.
		/// </summary>
		public override EWellKnownInputType GetAutoGraphIOType(IGraphNode node, IInputElement element) {
			string portname = this.GetInputPortName(node, element);
			switch (portname) {
				case "CLEAR":
				case "CLEAR UNDO":
				case "Lumos":
				case "Nox":
				case "Shutter":
					return EWellKnownInputType.TRIGGER;
				case "Color":
					return EWellKnownInputType.COLOR;
				case null:
					break;
				default:
					return EWellKnownInputType.SINGLE;
			}
			portname = this.GetOutputPortName(node, element);
			switch (portname) {
				default:
					return EWellKnownInputType.NONE;
			}
		}
	}
}
