/*
 * Value type for a directed connection from a source port to a target port; equality compares both
 * ends in order, so A→B and B→A are unequal even though the XOR hash gives them the same hash
 * code.
 */
using System;

namespace org.symefen.lumos.Kernel.Input.v2
{
    public struct GraphEdge : IEquatable<GraphEdge>
    {
        public GraphNodePortID Source
        {
            get;
            set;
        }

        public GraphNodePortID Target
        {
            get;
            set;
        }

        public override bool Equals( object obj )
        {
            return obj is GraphEdge && Equals( ( GraphEdge )obj );
        }

        public bool Equals( GraphEdge other )
        {
            return Equals( this.Source , other.Source ) && Equals( this.Target , other.Target );
        }

        public override int GetHashCode()
        {
            return this.Source.GetHashCode() ^ this.Target.GetHashCode();
        }
    }
}
