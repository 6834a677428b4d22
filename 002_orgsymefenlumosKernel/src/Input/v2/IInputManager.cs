/*
 * Declares the input manager that owns banks and graphs and edits graphs by ID. It registers node
 * and adaptor graph factories and input class providers, and creates and removes adapter graphs,
 * nodes, input and output nodes. It also links ports and reads, sets or tests node parameters.
 * Banks and graphs each have added and removed events.
 */
using org.symefen.lumos.Kernel.Input.v2.Adaptor;
using org.symefen.lumos.Kernel.Input.v2.Bank;
using org.symefen.lumos.Kernel.Input.v2.InputClass;
using System;
using System.Collections.Generic;

namespace org.symefen.lumos.Kernel.Input.v2
{
   public interface IInputManager : IGUIInputManager
   {
      event EventHandler<BankEventArgs> BankAdded;
      event EventHandler<BankEventArgs> BankRemoved;
      event EventHandler<GraphEventArgs> GraphAdded;
      event EventHandler<GraphEventArgs> GraphRemoved;

      void RegisterAdaptorGraphFactory(IAdaptorGraphFactory factory);

      void RegisterGraphNodeFactory(INodeFactory factory);

      IGraph CreateAdapterGraph();

      /// <summary>
      /// Source and sink are string IDs named as either a source or sink or an element; addFeedback
      /// defaults to true.
      /// </summary>
      IGraph CreateAdapterGraph(string sourceOrElementId, string sinkOrElementId, bool addFeedback = true);

      bool RemoveAdapterGraph(string graphId);

      IGraph GetGraph(string graphId);

      IEnumerable<IGraph> Graphs { get; }

      /// <summary>
      /// Takes a graph ID and a node type and returns the new ID. CreateNode below instead takes an
      /// existing ID and returns the node object.
      /// </summary>
      GraphNodeID CreateAndAddNode(string graph, string nodeType);

      IGraphNode CreateNode(GraphNodeID id, string nodeType);

      IEnumerable<NodeIO> GetNodeInputs(GraphNodeID node);

      IEnumerable<NodeIO> GetNodeOutputs(GraphNodeID node);

      IEnumerable<GraphNodeParameter> GetNodeParameters(GraphNodeID node);

      object GetNodeParameter(GraphNodeID node, GraphNodeParameter parameter);

      bool SetNodeParameter(GraphNodeID node, GraphNodeParameter parameter, object value);

      /// <summary>
      /// Same arguments as SetNodeParameter, so a value can be checked before it is set.
      /// </summary>
      bool TestNodeParameter(GraphNodeID node, GraphNodeParameter parameter, object value);

      /// <summary>
      /// Input and output nodes each have one overload taking the object and one taking its ID
      /// string; each returns a GraphNodePortID.
      /// </summary>
      GraphNodePortID CreateInputNode(string graphId, IInputSource source);

      GraphNodePortID CreateInputNode(string graphId, string sourceOrElementId);

      GraphNodePortID CreateOutputNode(string graphId, IInputSink sink);

      GraphNodePortID CreateOutputNode(string graphId, string sinkOrElementId);

      bool RemoveInputNode(string graphId, IInputSource source);

      bool RemoveInputNode(string graphId, string sourceId);

      bool RemoveOutputNode(string graphId, IInputSink sink);

      bool RemoveOutputNode(string graphId, string sinkId);

      bool LinkNodes(GraphNodePortID from, GraphNodePortID to);

      bool UnLinkNodes(GraphNodePortID from, GraphNodePortID to);

      IBank GetBank(string bankId);

      IBank CreateNewBank();

      bool RemoveBank(IBank bank);

      bool RegisterKernelInputClassProvider(IKernelInputClassProvider provider);

      bool GraphProcessWorking { get; }
   }
}
