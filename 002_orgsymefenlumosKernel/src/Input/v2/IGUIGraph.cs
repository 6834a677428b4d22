using System.Collections.Generic;
using System.Collections.ObjectModel;
using org.symefen.lumos.Kernel.Naming;

namespace org.symefen.lumos.Kernel.Input.v2
{
    /// <summary>
    /// A graph as the GUI sees it: node metadata and node parameters, addressed by node ID.
    /// </summary>
    public interface IGUIGraph
    {
        string ID { get; }

        string Name { get; set; }

        bool Active { get; set; }

        ReadOnlyCollection<NodeMetadata> Nodes { get; }

        List<GenericParameter> GetNodeParameters(GraphNodeID nodeId);

        object getNodeParameter(GraphNodeID nodeId, GenericParameter parameter);

        /// <summary>
        /// Null when the node does not exist.
        /// </summary>
        bool? setNodeParameter(GraphNodeID nodeId, GenericParameter parameter, object value);

        bool? testNodeParameter(GraphNodeID nodeId, GenericParameter parameter, object value);
    }
}
