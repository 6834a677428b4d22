/*
 * Defines the contract graph nodes keep: identity and descriptive data, ordered input and output
 * ports, a back-reference to the owning graph, and events for processing and changes. Processing
 * takes a NodeProcessContext, and InitAfterLoadOrCreate tells the node whether it was loaded or
 * newly created.
 */
using LumosLIB.Kernel;
using org.symefen.lumos.Kernel.Resource;
using org.symefen.lumos.Kernel.Naming;
using System;
using System.Collections.ObjectModel;

namespace org.symefen.lumos.Kernel.Input.v2
{
   public interface IGraphNode : IDisposable, IParameterable<GraphNodeParameter>
   {
      event EventHandler<EventArgs> ProcessRequested;
      event EventHandler<EventArgs> ProcessDone;
      event EventHandler<EventArgs> NodeChanged;
      event PropertyChangedEvent PropertyChanged;

      GraphNodeID ID { get; }
      string Name { get; }
      string Type { get; }
      string Description { get; }
      ParameterCategory Category { get; }

      /// <summary>
      /// InputNode writes the session of produced values to this parent's LastUsedSession.
      /// </summary>
      IGraph Parent { get; set; }

      ReadOnlyCollection<IGraphNodeInputPort> Inputs { get; }
      ReadOnlyCollection<IGraphNodeOutputPort> Outputs { get; }

      /// <summary>
      /// ReassignNodeLevels sets this to -1 or to the node's longest distance from a node with no
      /// connected input.
      /// </summary>
      int Level { get; set; }

      GraphNodePortID CreatePort();

      void process(NodeProcessContext context);

      void InitAfterLoadOrCreate(Boolean load);

      void ParentActiveForProcessChanged();
   }
}
