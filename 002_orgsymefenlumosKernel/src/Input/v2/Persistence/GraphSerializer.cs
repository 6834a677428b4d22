/*
 * Converts graph node IDs, port IDs and edges to and from ManagedTreeItem trees. serialize
 * dispatches on the runtime type and deserialize on the item's tag name. Each
 * serialize/deserialize pair must therefore agree on the tag, such as "SerializedGraphNodeID", and
 * on its value keys. Objects implementing IResourceSerializerSupport get BeforeSerialization
 * before being written and AfterDeserialization once rebuilt. Missing keys and unknown tags raise
 * ItemLoadException.
 */
using System;
using System.Collections.Generic;
using org.symefen.lumos.Kernel.Resource.Serializer;
using System.Collections.ObjectModel;
using LumosLIB.Tools.I18n;
using org.symefen.lumos.Kernel.Exceptions;
using org.symefen.lumos.Kernel.Resource;

namespace org.symefen.lumos.Kernel.Input.v2.Persistence {
	public class GraphSerializer : IResourceSerializer {
		public string SerializerName {
			get { return "GraphSerializer"; }
		}

		/// <summary>
		/// Builds a fresh read-only list on every call; these three types are the only ones
		/// serialize accepts.
		/// </summary>
		public ReadOnlyCollection<Type> SerializableTypes {
			get {
				List<Type> types = new List<Type>();
				types.Add(typeof(GraphNodePortID));
				types.Add(typeof(GraphNodeID));
				types.Add(typeof(GraphEdge));

				return types.AsReadOnly();
			}
		}

		public ManagedTreeItem serialize(object o) {
			if (o == null) {
				throw new ArgumentNullException("o", "Can't Serialize a Null Value!");
			}

			// The hook runs before the type check, so it is also called on an object that is then
			// rejected with InvalidOperationException.
			if (o is IResourceSerializerSupport) {
				((IResourceSerializerSupport)o).BeforeSerialization();
			}

			if (o is GraphNodePortID) {
				return serializeGraphNodePortID((GraphNodePortID)o);
			}
			else if (o is GraphNodeID) {
				return serializeGraphNodeID((GraphNodeID)o);
			}
			else if (o is GraphEdge) {
				return serializeGraphEdge((GraphEdge)o);
			}
			else {
				throw new InvalidOperationException("Unable to serialize this Type: " + o.GetType());
			}
		}

		public object deserialize(ManagedTreeItem item, List<IOError> errors) {
			if (item == null) {
				throw new ArgumentNullException("item", "Can't Deserialize a Null Item!");
			}
			if (errors == null) {
				throw new ArgumentNullException("errors");
			}

			object result;
			switch (item.Name) {
				case "SerializedGraphNodePortID":
					result = this.deserializeGraphNodePortID(item);
					break;
				case "SerializedGraphNodeID":
					result = this.deserializeGraphNodeID(item);
					break;
				case "SerializedGraphEdge":
					result = this.deserializeGraphEdge(item);
					break;
				default:
					throw new ItemLoadException(Translatable._("Can't deserialize this Tree, it wasn't created by this Serializer"));
			}
			// The hook runs on the finished object, after every key has been read and assigned.
			if (result is IResourceSerializerSupport) {
				((IResourceSerializerSupport)result).AfterDeserialization();
			}
			return result;
		}

		private ManagedTreeItem serializeGraphNodePortID(GraphNodePortID id) {
			ManagedTreeItem item = new ManagedTreeItem("SerializedGraphNodePortID");
			item.setValue<string>("PortID", id.PortID);
			item.setValue<GraphNodeID>("NodeID", id.NodeID);
			return item;
		}

		/// <summary>
		/// Both keys are checked before either is read, so an incomplete item fails with
		/// ItemLoadException instead of producing a half-built ID.
		/// </summary>
		private object deserializeGraphNodePortID(ManagedTreeItem i) {
			if (!i.hasValue<string>("PortID")) {
				throw Throw("ID", "GraphNodePortID");
			}
			if (!i.hasValue<GraphNodeID>("NodeID")) {
				throw Throw("NodeID", "GraphNodePortID");
			}

			return new GraphNodePortID(i.getValue<GraphNodeID>("NodeID"), i.getValue<string>("PortID"));
		}

		private ManagedTreeItem serializeGraphNodeID(GraphNodeID id) {
			ManagedTreeItem item = new ManagedTreeItem("SerializedGraphNodeID");
			item.setValue<string>("GraphID", id.GraphID);
			item.setValue<string>("NodeID", id.NodeID);
			return item;
		}

		private object deserializeGraphNodeID(ManagedTreeItem i) {
			if (!i.hasValue<string>("GraphID")) {
				throw Throw("GraphID", "GraphNodeID");
			}
			if (!i.hasValue<string>("NodeID")) {
				throw Throw("NodeID", "GraphNodeID");
			}

			return new GraphNodeID(i.getValue<string>("GraphID"), i.getValue<string>("NodeID"));
		}

		private ManagedTreeItem serializeGraphEdge(GraphEdge edge) {
			ManagedTreeItem item = new ManagedTreeItem("SerializedGraphEdge");
			item.setValue<GraphNodePortID>("Source", edge.Source);
			item.setValue<GraphNodePortID>("Target", edge.Target);
			return item;
		}

		private object deserializeGraphEdge(ManagedTreeItem i) {
			if (!i.hasValue<GraphNodePortID>("Source")) {
				throw Throw("Source", "GraphEdge");
			}
			if (!i.hasValue<GraphNodePortID>("Target")) {
				throw Throw("Target", "GraphEdge");
			}


			// GraphEdge is built with its parameterless constructor and then assigned, whereas the
			// two ID types receive their values through constructors.
			GraphEdge se = new GraphEdge();
			se.Source = i.getValue<GraphNodePortID>("Source");
			se.Target = i.getValue<GraphNodePortID>("Target");
			return se;
		}

		/// <summary>
		/// Returns the exception instead of throwing it, so callers write throw Throw(...) and
		/// every check visibly ends its branch. The message names the missing key, the type being
		/// read and this serializer, for example a missing GraphID while reading a GraphNodeID.
		/// </summary>
		private static ItemLoadException Throw(string missingAttribute, string whatToDeserialize) {
			return new ItemLoadException(Translatable._("Unable to find {0} for {1} deserialization in {2}", missingAttribute, whatToDeserialize, "GraphSerializer"));
		}
	}
}
