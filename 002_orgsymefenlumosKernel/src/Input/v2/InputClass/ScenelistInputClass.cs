/*
 * Exposes scene lists from the SceneListManager singleton as graph nodes, keyed by each list's ID
 * and Name. The constructor subscribes to the list added and removed events, and both handlers
 * call OnClassChanged. GetAutoGraphIOType maps port names to value types. GetMax derives each
 * port's upper bound from that type, so renaming a port or changing its type also changes its
 * maximum.
 */
using org.symefen.lumos.Kernel.Input.v2.Worker;
using org.symefen.lumos.Kernel.Project;
using org.symefen.lumos.Kernel.SceneList;
using LumosLIB.Kernel;
using System.Collections.Generic;

namespace org.symefen.lumos.Kernel.Input.v2.InputClass {
	internal class SceneListInputClass : AbstractInputClassProvider<ScenelistNode, ISceneList> {
		public SceneListInputClass() : base("{8b2f5b2d-90fe-4e0f-9f1e-83119f95b8da}", ScenelistNode.NAME, new ScenelistNode(GraphNodeID.Empty), (c) => c.ID, (c) => c.Name) {
			SceneListManager.getInstance().SceneListAdded += SceneListInputClass_SceneListAdded;
			SceneListManager.getInstance().SceneListRemoved += SceneListInputClass_SceneListRemoved;
		}

		private void SceneListInputClass_SceneListRemoved(object sender, SceneListEventArgs e) {
			this.OnClassChanged();
		}

		private void SceneListInputClass_SceneListAdded(object sender, SceneListEventArgs e) {
			this.OnClassChanged();
		}

		protected override IEnumerable<ISceneList> FetchKernelTypes {
			get { return SceneListManager.getInstance().SceneLists; }
		}

		/// <summary>
		/// Inputs that take a number, including the three scene-selecting ports, are SINGLE, and
		/// any other named input is a trigger. With no input name the output name decides, and
		/// unknown or null output names give NONE.
		/// </summary>
		public override EWellKnownInputType GetAutoGraphIOType(IGraphNode node, IInputElement element) {
			string portname = this.GetInputPortName(node, element);
			switch (portname) {
				case "GO TO":
				case "GO NEXT":
				case "LOAD":
				case "Fade Factor":
				case "Intensity":
				case "Speed Factor":
					return EWellKnownInputType.SINGLE;
				case null:
					break;
				default:
					return EWellKnownInputType.TRIGGER;
			}
			portname = this.GetOutputPortName(node, element);
			switch (portname) {
				case "Name":
				case "ID":
				case "Current Cue ID":
				case "Next Cue ID":
					return EWellKnownInputType.TEXT;
				case "Number":
				case "Cue Count":
				case "Fade Factor":
				case "Intensity":
				case "Speed Factor":
					return EWellKnownInputType.SINGLE;
				case "Is Releasing":
					return EWellKnownInputType.TRIGGER;
				default:
					return EWellKnownInputType.NONE;
			}
		}

		/// <summary>
		/// Triggers, including the "Is Releasing" output, get true as their maximum; other
		/// non-SINGLE types get null. For SINGLE the input name is tried before the output name.
		/// "Number" has no maximum (null), while the three factor ports and unknown names get 10.0.
		/// </summary>
		public override object GetMax(IGraphNode node, IInputElement element) {
			switch (this.GetAutoGraphIOType(node, element)) {
				case EWellKnownInputType.TRIGGER:
					return true;
				case EWellKnownInputType.SINGLE:
					string portname = this.GetInputPortName(node, element) ?? this.GetOutputPortName(node, element);
					switch (portname) {
						case "Number":
							return null;
						case "Fade Factor":
						case "Intensity":
						case "Speed Factor":
							return 10.0;
						case "GO TO":
						case "GO NEXT":
						case "LOAD":
							// The scene index ports are bounded by the scene count, e.g. a list of
							// 24 scenes gives 24. When the node is not a scene list node or has no
							// list, the limit is 10. This returns a double, like the factors.
							return (double)((node as ScenelistNode)?.Scenelist?.Scenes.Count ?? 10);
						default:
							return 10.0;
					}
				default:
					return null;
			}
		}
	}
}
