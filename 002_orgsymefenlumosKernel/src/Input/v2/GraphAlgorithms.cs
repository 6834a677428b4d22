/*
 * Provides graph routines over nodes and directed edges: cycle detection by depth-first search
 * with temporary and permanent marks, level assignment that pushes depth down from nodes with no
 * connected input port, and port lookup by name. Both searches find successors through
 * GetChildNodes, which rescans the whole edge list for each node. An edge leads from the node
 * owning its Source port to the node owning its Target port.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Linq.Expressions;

using LumosLIB.Tools;


namespace org.symefen.lumos.Kernel.Input.v2
{
    public static class GraphAlgorithms
    {

        public static bool HasCycle( IEnumerable<IGraphNode> nodes, IEnumerable<GraphEdge> edges )
        {

            List<IGraphNode> vnodes = nodes.ToListIfRequired();
            List<GraphEdge> vedges = edges.ToListIfRequired();

            // Marks are 0 for unvisited, 1 for on the current search path and 2 for finished
            // without a cycle; ToDictionary throws if two nodes share an ID.
            Dictionary<GraphNodeID, int> marks = vnodes.ToDictionary( c => c.ID, c => 0 );
            //http://en.wikipedia.org/wiki/Topological_sorting
            foreach ( IGraphNode n in vnodes.Where( c => marks[c.ID] != 2 ) )
            {

                // The Where filter reads marks lazily, so nodes already finished by an earlier
                // search are skipped.
                if ( HasCycle( n, vnodes, vedges, marks ) )
                    return true;

            }
            return false;
        }




        private static bool HasCycle( IGraphNode node, ICollection<IGraphNode> nodes, ICollection<GraphEdge> edges, Dictionary<GraphNodeID, int> marks )
        {
            // Meeting a node still on the current path means an edge leads back into it; for
            // A→B→A, A and B get mark 1 and B's child A returns true.
            if ( marks[node.ID] == 1 )
                return true;  // temporary mark

            marks[node.ID] = 1; // temporary mark

            ReadOnlyCollection<IGraphNode> children = GetChildNodes( node, nodes, edges );
            // Finished children are skipped because their subgraphs are already known to be
            // acyclic.
            foreach ( IGraphNode cnode in children.Where( c => marks[c.ID] != 2 ) )
            {
                if ( HasCycle( cnode, nodes, edges, marks ) )
                    return true;

            }

            // The permanent mark is set only after every child returns false; on an early true the
            // marks are left at 1, which does not matter because the search stops.
            marks[node.ID] = 2; //permanent mark

            return false;
        }

        private static ReadOnlyCollection<IGraphNode> GetChildNodes( IGraphNode node, IEnumerable<IGraphNode> nodes, IEnumerable<GraphEdge> edges )
        {
            // Duplicate edges collapse in the set, and edges to IDs missing from nodes are dropped
            // by the filter below; a self-loop makes the node its own child.
            HashSet<GraphNodeID> targetNodes = edges.Where( e => e.Source.NodeID == node.ID ).Select( e => e.Target.NodeID ).ToHashSet();
            return nodes.Where( n => targetNodes.Contains( n.ID ) ).ToList().AsReadOnly();
        }


        public static void ReassignNodeLevels( IGraph graph )
        {
            if ( graph == null )
                throw new ArgumentNullException( "graph" );

            // Levels are first reset to -1 so that any depth of 0 or more raises them, and nodes
            // unreachable from a root stay at -1.
            ReadOnlyCollection<IGraphNode> nodes = graph.Nodes;
            ReadOnlyCollection<GraphEdge> edges = graph.Edges;

            foreach ( IGraphNode n in nodes )
                n.Level = -1;

            // The set holds every port used at either end of any edge, so a node is a root only
            // when none of its input ports is connected.
            HashSet<GraphNodePortID> ports = new HashSet<GraphNodePortID>();
            edges.ForEach( c =>
            {
                ports.Add( c.Source );
                ports.Add( c.Target );
            } );

            //fetch nodes without incoming edge
            List<IGraphNode> lowLevelNodes = nodes.Where( c => c.Inputs.None( p => ports.Contains( p.ID ) ) ).ToList();

            foreach ( IGraphNode lowLevelNode in lowLevelNodes )
            {

                ReassignNodeLevels( lowLevelNode, 0, nodes, edges );

            }
        }

        private static void ReassignNodeLevels( IGraphNode n, int deep, ICollection<IGraphNode> nodes, ICollection<GraphEdge> edges )
        {

            // The level keeps the longest path from a root: for A→B, A→C, C→B, B first gets 1
            // through A, then 2 through C.
            int newLevel = Math.Max( n.Level, deep );

            // This return also stops a revisit whose depth is not greater, so a subtree is only
            // walked again when its level rises.
            if ( newLevel == n.Level )
                return; //node has already a higher level.

            //set node level
            n.Level = newLevel;

            //set to each sub node
            foreach ( IGraphNode childNodes in GetChildNodes( n, nodes, edges ) )
            {

                ReassignNodeLevels( childNodes, newLevel + 1, nodes, edges );
            }

        }


        /// <summary>
        /// Returns the first input port with a matching name, or null when none matches.
        /// </summary>
        public static IGraphNodeInputPort I( this IGraphNode n , string name , bool ignoreCase = false )
        {
            if ( n == null )
                throw new ArgumentNullException( "n" );

            if ( ignoreCase )
                return n.Inputs.FirstOrDefault( c => c.Name.EqualsIgnoreCase( name , true ) );
            else
                return n.Inputs.FirstOrDefault( c => c.Name == name );
        }

        /// <summary>
        /// Same lookup as I, but over output ports.
        /// </summary>
        public static IGraphNodeOutputPort O( this IGraphNode n , string name , bool ignoreCase = false )
        {
            if ( n == null )
                throw new ArgumentNullException( "n" );

            if ( ignoreCase )
                return n.Outputs.FirstOrDefault( c => c.Name.EqualsIgnoreCase( name , true ) );
            else
                return n.Outputs.FirstOrDefault( c => c.Name == name );
        }
    }
}
