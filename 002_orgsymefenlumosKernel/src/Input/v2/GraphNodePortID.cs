/*
 * Value-type key for a port, made of the owning node's GraphNodeID plus a port ID string, so two
 * port IDs match only when the graph, node and port IDs all agree.
 */
using System;

namespace org.symefen.lumos.Kernel.Input.v2
{
    /// <summary>
    /// Identifies a port: the ID of its node plus the port's own ID. Equality is by value.
    /// </summary>
    [Serializable]
    public struct GraphNodePortID : IEquatable<GraphNodePortID>
    {
        public GraphNodePortID(GraphNodeID nodeId, string portId)
        {
            NodeID = nodeId;
            PortID = portId;
        }

        public GraphNodeID NodeID { get; }

        public string PortID { get; }

        public bool Equals(GraphNodePortID other)
        {
            return NodeID.Equals(other.NodeID) && string.Equals(PortID, other.PortID);
        }

        public override bool Equals(object obj)
        {
            return obj is GraphNodePortID && Equals((GraphNodePortID)obj);
        }

        public override int GetHashCode()
        {
            // The node's hash is folded with the port ID's hash, and a null port ID counts as 0.
            // This keeps the hash consistent with Equals for dictionary use.
            return (NodeID.GetHashCode() * 397) ^ (PortID?.GetHashCode() ?? 0);
        }

        public static bool operator ==(GraphNodePortID a, GraphNodePortID b)
        {
            return a.Equals(b);
        }

        public static bool operator !=(GraphNodePortID a, GraphNodePortID b)
        {
            return !a.Equals(b);
        }

        public override string ToString()
        {
            // Prints three slash-separated parts, so graph g, node n and port p give g/n/p.
            return NodeID + "/" + PortID;
        }
    }
}
