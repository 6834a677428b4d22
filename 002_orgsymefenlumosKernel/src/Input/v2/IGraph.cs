/*
 * Declares a graph of nodes and edges that belongs to a bank. Nodes and edges each support single
 * and batch add and remove; batch forms return an int. Process runs from a start level and
 * ProcessCounter is ulong. ProcessRequested and ProcessDone events are exposed, and InitAfterLoad
 * finishes setup after loading.
 */
using org.symefen.lumos.Kernel.Input.v2.Bank;
using org.symefen.lumos.Kernel.Naming;
using org.symefen.lumos.Kernel.Project;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace org.symefen.lumos.Kernel.Input.v2
{
   public interface IGraph : IGUIGraph, ILookupable, IDisposable, IProjectItem
   {
      event EventHandler<ProcessRequestEventArgs> ProcessRequested;
      event EventHandler<ProcessDoneEventArgs> ProcessDone;
      bool ActiveForProcess { get; }

      ReadOnlyCollection<IGraphNode> Nodes { get; }
      ReadOnlyCollection<GraphEdge> Edges { get; }

      IBank ParentBank { get; set; }

      IGraphNode GetNode(GraphNodeID id);

      IGraphNode GetNodeOrThrow(GraphNodeID id);

      /// <summary>
      /// onLoad defaults to false, so ordinary adds are told apart from adds made while loading.
      /// </summary>
      bool AddNode(IGraphNode node, bool onLoad = false);

      int AddNodes(IEnumerable<IGraphNode> node, bool onLoad = false);

      /// <summary>
      /// disposeNode defaults to true, so a caller who needs the node afterwards must pass false.
      /// </summary>
      bool RemoveNode(IGraphNode node, bool disposeNode = true);

      int RemoveNodes(IEnumerable<IGraphNode> node, bool disposeNode = true);

      bool AddEdge(GraphEdge e);

      int AddEdges(IEnumerable<GraphEdge> e);

      bool RemoveEdge(GraphEdge e);

      int RemoveEdges(IEnumerable<GraphEdge> e);

      /// <summary>
      /// Returns only a new GraphNodeID; building the node object from it is a separate step.
      /// </summary>
      GraphNodeID CreateNode();

      void Process(int startlevel = 0);

      ulong ProcessCounter { get; }

      void InitAfterLoad();

      String LastUsedSession { get; set; }
   }
}
