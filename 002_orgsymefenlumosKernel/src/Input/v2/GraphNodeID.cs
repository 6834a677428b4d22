/*
 * Value-type key for a node made of its graph ID and node ID. Equals, both operators and
 * GetHashCode all compare the two strings ordinally, and ToString joins them with a slash.
 */
using System;

namespace org.symefen.lumos.Kernel.Input.v2
{
    /// <summary>
    /// Identifies a node: the ID of its graph plus the node's own ID. Equality is by value.
    /// </summary>
    [Serializable]
    public struct GraphNodeID : IEquatable<GraphNodeID>
    {
        public static readonly GraphNodeID Empty = new GraphNodeID(string.Empty, string.Empty);

        public GraphNodeID(string graphId, string nodeId)
        {
            GraphID = graphId;
            NodeID = nodeId;
        }

        public string GraphID { get; }

        public string NodeID { get; }

        public bool Equals(GraphNodeID other)
        {
            return string.Equals(GraphID, other.GraphID) && string.Equals(NodeID, other.NodeID);
        }

        public override bool Equals(object obj)
        {
            return obj is GraphNodeID && Equals((GraphNodeID)obj);
        }

        public override int GetHashCode()
        {
            // A null part hashes as 0. Multiplying by 397 before the XOR makes ("a","b") and
            // ("b","a") hash differently in most cases.
            return ((GraphID?.GetHashCode() ?? 0) * 397) ^ (NodeID?.GetHashCode() ?? 0);
        }

        public static bool operator ==(GraphNodeID a, GraphNodeID b)
        {
            return a.Equals(b);
        }

        public static bool operator !=(GraphNodeID a, GraphNodeID b)
        {
            return !a.Equals(b);
        }

        public override string ToString()
        {
            // This is not reversible when an ID contains a slash, because ("a/b","c") and
            // ("a","b/c") both print a/b/c.
            return GraphID + "/" + NodeID;
        }
    }
}
