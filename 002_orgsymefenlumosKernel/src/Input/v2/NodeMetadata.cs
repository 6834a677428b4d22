using System;
using LumosLIB.Kernel;

namespace org.symefen.lumos.Kernel.Input.v2
{
    /// <summary>
    /// Serializable description of a node (or node type) for the GUI, with its ports.
    /// </summary>
    [Serializable]
    public sealed class NodeMetadata
    {
        private static readonly PortMetadata[] NO_PORTS = new PortMetadata[0];

        public readonly GraphNodeID ID;
        public readonly string Name;
        /// <summary>
        /// For wrapper nodes the value of the kernel member they stand for, otherwise null.
        /// </summary>
        public readonly string MemberInputValue;
        public readonly ENodeType NodeType;
        public readonly string Type;
        public readonly string Description;
        public readonly ParameterCategory Category;
        public readonly PortMetadata[] Ports;

        public NodeMetadata(GraphNodeID id, string name, ENodeType nodeType, string type, string description, ParameterCategory category, PortMetadata[] ports = null)
            : this(id, name, null, nodeType, type, description, category, ports)
        {
        }

        public NodeMetadata(GraphNodeID id, string name, string memberInputValue, ENodeType nodeType, string type, string description, ParameterCategory category, PortMetadata[] ports)
        {
            ID = id;
            Name = name;
            MemberInputValue = memberInputValue;
            NodeType = nodeType;
            Type = type;
            Description = description;
            Category = category;
            Ports = ports ?? NO_PORTS;
        }
    }
}
