/*
 * Node factory for hidden graph input and output nodes, told apart by the type strings "__input"
 * and "__output". New nodes are built from metadata, and saved nodes are restored from a tree item
 * whose Name carries the type and whose values hold the ids. A missing required value, or an
 * unknown name, raises an ItemLoadException.
 */
using System;
using System.Collections.Generic;
using LumosLIB.Tools.I18n;
using org.symefen.lumos.Kernel.Exceptions;
using org.symefen.lumos.Kernel.Input.v2;
using org.symefen.lumos.Kernel.Resource;

namespace org.symefen.lumos.src.Kernel.Input.v2 {

    class InputOutputNodeFactory : AbstractNodeFactory {
        public static readonly String INPUT_TYPE = "__input";
        public static readonly String OUTPUT_TYPE = "__output";

        public InputOutputNodeFactory() : base("InputOutputNodeFactory") { }

        /// <summary>
        /// Both entries are hidden and carry an empty node id; createNewInstance later matches on
        /// their type string.
        /// </summary>
        public override IEnumerable<GraphNodeMetadata> AvailableNodes {
            get {
                yield return new GraphNodeMetadata(GraphNodeID.Empty, INPUT_TYPE, "Input", "Input from anywhere") {
                    Hidden = true
                };
                yield return new GraphNodeMetadata(GraphNodeID.Empty, OUTPUT_TYPE, "Output", "Output to anywhere") {
                    Hidden = true
                };
            }
        }

        /// <summary>
        /// Metadata of any other type returns null; only a null argument throws.
        /// </summary>
        public override IGraphNode createNewInstance(GraphNodeID newId, GraphNodeMetadata m) {
            if (m == null) {
                throw new ArgumentNullException("m");
            }

            // String == compares contents, so any Type equal in text to INPUT_TYPE matches.
            if (m.Type == INPUT_TYPE)
                return new InputNode(newId);
            if (m.Type == OUTPUT_TYPE)
                return new OutputNode(newId);

            return null;
        }

        public override IGraphNode createSavedInstance(ManagedTreeItem item) {
            if (item == null) {
                throw new ArgumentNullException("item");
            }

            if (item.Name == INPUT_TYPE) {
                // Every required value is checked before any is read, and the first one missing,
                // in the order ID, PortID, SourceID, names the error.
                if (!item.hasValue<GraphNodeID>("ID")) {
                    throw ItemLoadException.UnableToLoad("ID", "GraphNode");
                }

                if (!item.hasValue<GraphNodePortID>("PortID")) {
                    throw ItemLoadException.UnableToLoad("PortID", "GraphNode");
                }

                if (!item.hasValue<String>("SourceID")) {
                    throw ItemLoadException.UnableToLoad("SourceID", "GraphNode");
                }

                return new InputNode(item.getValue<GraphNodeID>("ID"),
                    item.getValue<GraphNodePortID>("PortID"),
                    item.getValue<String>("SourceID")
                    );
            } else if (item.Name == OUTPUT_TYPE) {
                if (!item.hasValue<GraphNodeID>("ID")) {
                    throw ItemLoadException.UnableToLoad("ID", "GraphNode");
                }

                if (!item.hasValue<GraphNodePortID>("PortID")) {
                    throw ItemLoadException.UnableToLoad("PortID", "GraphNode");
                }

                if (!item.hasValue<String>("SinkID")) {
                    throw ItemLoadException.UnableToLoad("SinkID", "GraphNode");
                }

                // UpdatePortID is optional. Without it the three-argument OutputNode constructor
                // is used; with it, the four-argument one, with UpdatePortID passed before SinkID.
                if (!item.hasValue<GraphNodePortID>("UpdatePortID"))
                    return new OutputNode(item.getValue<GraphNodeID>("ID"),
                        item.getValue<GraphNodePortID>("PortID"),
                        item.getValue<String>("SinkID")
                        );
                else
                    return new OutputNode(item.getValue<GraphNodeID>("ID"),
                        item.getValue<GraphNodePortID>("PortID"),
                        item.getValue<GraphNodePortID>("UpdatePortID"),
                        item.getValue<String>("SinkID")
                        );
            
            }

            // Any other name ends here, including near misses such as "__output " with a trailing
            // space, because matching is exact.
            throw new ItemLoadException(Translatable._("Unable to load Node of Type: {0}", item.Name));
        }
    }
}
