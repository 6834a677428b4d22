/*
 * Declares an identified node factory that lists the GraphNodeMetadata it offers. It creates nodes
 * under a caller-given GraphNodeID from metadata or a type name. Nodes can also be built from a
 * saved ManagedTreeItem, which takes no ID.
 */
using org.symefen.lumos.Kernel.Resource;
using System.Collections.Generic;

namespace org.symefen.lumos.Kernel.Input.v2
{
   public interface INodeFactory
   {
      string ID { get; }

      IEnumerable<GraphNodeMetadata> AvailableNodes { get; }

      IGraphNode createNewInstance(GraphNodeID newId, GraphNodeMetadata m);

      IGraphNode createNewInstance(GraphNodeID newId, string nodeType);

      IGraphNode createSavedInstance(ManagedTreeItem item);
   }
}
