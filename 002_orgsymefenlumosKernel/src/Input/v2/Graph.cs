/*
 * Holds a bank-owned, acyclic graph of nodes and edges and runs it level by level, copying each
 * processed node's output values along edges into the connected input ports. AddNodes,
 * RemoveNodes, AddEdges, RemoveEdges and Process all take _processLocker; each mutation sets
 * GraphChanged, recomputes node levels through GraphAlgorithms.ReassignNodeLevels and, in most
 * cases, asks for a run. ProcessRequested is raised only while ActiveForProcess holds, meaning the
 * graph is active, not disposed and attached to an active bank. Process re-runs later levels only
 * for nodes whose inputs changed, unless the graph changed since the last run. Node events come
 * back as process requests or "Nodes" property changes, and the IGUIGraph members expose node
 * metadata and parameter access.
 */
using LumosLIB.Kernel;
using LumosLIB.Kernel.Log;
using LumosLIB.Tools;
using org.symefen.lumos.Kernel.Input.v2.Bank;
using org.symefen.lumos.Kernel.Naming;
using org.symefen.lumos.Kernel.Project;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;

namespace org.symefen.lumos.Kernel.Input.v2
{
    /// <summary>
    /// Disposal state (IsDisposed) and the DisposeHook teardown step come from LumosRemoteObject;
    /// mutators and setters throw ObjectDisposedException once disposed.
    /// </summary>
    public class Graph : LumosRemoteObject, IGraph
    {
        /// <summary>
        /// Shared by every graph instance; used for the warnings raised on bank reassignment and on
        /// edges found invalid during Process.
        /// </summary>
        private static readonly ILumosLog log = LumosLogger.getInstance<Graph>();

        public event EventHandler<ProcessRequestEventArgs> ProcessRequested;
        public event EventHandler<ProcessDoneEventArgs> ProcessDone;
        public event EventHandler Disposed;

        /// <inheritdoc />
        public event PropertyChangedEvent PropertyChanged;

        /// <summary>
        /// Owned node list; mutated only under _processLocker, but Nodes and GetNode read it
        /// without the lock.
        /// </summary>
        private readonly System.Collections.Generic.List<IGraphNode> _nodes = new System.Collections.Generic.List<IGraphNode>();
        /// <summary>
        /// Edges may contain equal duplicates, which RemoveEdges handles by removing until none
        /// remain.
        /// </summary>
        private readonly System.Collections.Generic.List<GraphEdge> _edges = new System.Collections.Generic.List<GraphEdge>();

        private readonly string _id;
        private IBank _parentBank;

        private string _name;
        private bool _active = true;

        /// <summary>
        /// Guards node and edge mutation against a running Process; C# lock is re-entrant on the
        /// same thread, so Process can call RemoveEdge while holding it.
        /// </summary>
        private readonly object _processLocker = new object();
        /// <summary>
        /// Incremented once per completed Process run; early returns for disposed or inactive
        /// graphs leave it unchanged.
        /// </summary>
        private ulong _processCounter = 0;

        public Graph(string id)
        {
            this._id = id;
        }

        /// <summary>
        /// Always reports true, regardless of state.
        /// </summary>
        public bool Dirty => true;


        /// <summary>
        /// For ID "abc" this yields "/Graph/abc".
        /// </summary>
        public string FQN => "/Graph/" + ID;

        public ulong ProcessCounter => _processCounter;

        public bool Active
        {
            get { return _active; }
            set
            {
                // The check runs before the comparison, so even a no-op assignment throws after
                // disposal.
                if (IsDisposed) throw new ObjectDisposedException(ToString());
                if (value != _active)
                {
                    _active = value;
                    // Nodes are notified and a run requested only when the new value leaves the
                    // graph processable; switching to false or toggling while the bank is inactive
                    // just raises PropertyChanged.
                    if (ActiveForProcess)
                    {
                        Nodes.ForEach(n => n.ParentActiveForProcessChanged());
                        OnProcessRequested(null);
                    }
                    OnPropertyChanged(new PropertyChangedEventArgs("Active", value));
                }
            }
        }

        /// <summary>
        /// All four conditions must hold; OnProcessRequested, Process and Bank_Activated all gate
        /// on this.
        /// </summary>
        public bool ActiveForProcess => Active && !IsDisposed && ParentBank != null && ParentBank.Active;

        public string LastUsedSession { get; set; }

        /// <summary>
        /// Counterpart to AddNodes(onLoad: true), which skips per-node initialization so it can run
        /// once here after every node is in place.
        /// </summary>
        public void InitAfterLoad()
        {
            // Invoked after load, to additional init every node.
            lock (_processLocker)
            {
                _nodes.ForEach(c => c.InitAfterLoadOrCreate(true));
            }
        }

        /// <summary>
        /// Info if the input/output of this graph are bound.
        /// <br />Input = The input can be set from external
        /// <br />Output = The graph provides external values
        /// </summary>
        public EGraphState State
        {
            get
            {
                var state = EGraphState.None;

                var edges = Edges;
                // Set of every port ID that is the source of some edge; used to see which
                // InputNode outputs feed the graph.
                var edgeOutputs = edges.Select(c => c.Source).ToHashSet();
                var edgeInputs = edges.Select(c => c.Target).ToHashSet();

                // Check: Are all input nodes filled?
                var full = true;
                var inputAvaiable = false;
                foreach (var node in Nodes.OfType<InputNode>())
                {
                    inputAvaiable = true;
                    // An InputNode with none of its output ports used as an edge source marks the
                    // graph as missing external bindings; one such node is enough.
                    if (edgeOutputs.Intersect(node.Outputs.Select(c => c.ID)).Empty()) // Missing provider on output
                    {
                        // Empty? -> Target port of edge is not within outputs of input node
                        // Not empty! -> edge target is within outputs, so it is provided within this graph
                        state |= EGraphState.MissingExternalBindings;
                        full = false;
                    }
                }

                // Requires at least one InputNode and every InputNode having a connected output; a
                // graph without InputNodes gets neither this flag nor MissingExternalBindings.
                if (full && inputAvaiable) state |= EGraphState.ExternalInputProvidedFully;

                // Again with Output nodes
                full = true;
                // Reused here to record whether any OutputNode exists.
                inputAvaiable = false;
                foreach (var node in Nodes.OfType<OutputNode>())
                {
                    inputAvaiable = true;
                    // An OutputNode whose input ports are never an edge target counts as missing a
                    // consumer.
                    if (edgeInputs.Intersect(node.Inputs.Select(c => c.ID)).Empty()) // Missing consumer on target
                    {
                        // If, for example, only one OutputNode provides a value, but another one doesn't.
                        state |= EGraphState.MissingExternalConsumer;
                        full = false;
                    }
                }

                if (full && inputAvaiable) state |= EGraphState.ExternalOutputConsumedFully;

                // Check if ANY node provides synthetic edges
                var edgePorts = edgeInputs.Concat(edgeOutputs).ToHashSet();
                // Any other node with no port appearing in any edge sets SyntheticEdges; for
                // example a node whose ports p1 and p2 are in no edge. The loop stops at the first
                // such node.
                foreach (var node in Nodes.Where(c => !(c is InputNode) && !(c is OutputNode)))
                {
                    // Filter0: get all ports of this node
                    var filter0 = node.Outputs.Select(c => c.ID).Concat(node.Inputs.Select(c => c.ID));
                    if (filter0.None(i => edgePorts.Contains(i))) { state |= EGraphState.SyntheticEdges; break; }
                }

                return state;
            }
        }

        public IBank ParentBank
        {
            get { return _parentBank; }
            set
            {
                // Re-assigning the same bank is a no-op, so no run is requested.
                if (ReferenceEquals(_parentBank, value)) return;
                // Holds whether the graph was processable before the change, despite its name;
                // compared below to detect the inactive-to-active transition.
                var changedActiveState = ActiveForProcess;
                // Moving directly from one bank to another throws; the graph must first be set to
                // null.
                if (_parentBank != null && value != null)
                {
                    log.Warn("Graph assigned to new Bank without removing!");
                    throw new ArgumentException("Graph is already assigned to different Bank!");
                }

                // Detaches from the old bank before the field changes so its Activated event no
                // longer reaches this graph.
                if (_parentBank != null) AssignEvents(_parentBank, false);

                _parentBank = value;


                if (_parentBank != null)
                {
                    AssignEvents(_parentBank, true);
                    // Nodes are told only when attaching made the graph newly processable; setting
                    // the bank to null notifies no node and requests no run.
                    if(!changedActiveState && ActiveForProcess) Nodes.ForEach(n => n.ParentActiveForProcessChanged());
                    OnProcessRequested(null);
                }
            }
        }

        private void AssignEvents(IBank parent, bool assign)
        {
            // Unsubscribing first keeps a repeated assign from attaching the handler twice;
            // removing a handler that was never added does nothing.
            parent.Activated -= Bank_Activated;
            if (assign)
            {
                parent.Activated += Bank_Activated;
            }
        }

        private void Bank_Activated(object sender, EventArgs e)
        {
            // Fires on bank activation, but nodes are notified only if the graph itself is active
            // and not disposed.
            if(ActiveForProcess) Nodes.ForEach(n => n.ParentActiveForProcessChanged());
        }

        /// <summary>
        /// Only creates a new unique ID. This NodeID can later be given to AddNode.
        /// </summary>
        /// <returns></returns>
        public GraphNodeID CreateNode()
        {
            // Combines this graph's ID with a new GUID; nothing is added to the graph, so AddNode
            // must follow for the ID to exist.
            return new GraphNodeID(ID, Guid.NewGuid().ToString());
        }

        /// <summary>
        /// Set by every node or edge mutation and cleared only at the end of Process; while set,
        /// Process restarts at level 0 and pushes every edge value even if unchanged.
        /// </summary>
        private bool GraphChanged { get; set; }

        public bool AddNode(IGraphNode node, bool onLoad) => AddNodes(node.ToEnumerable(), onLoad) > 0;
        /// <summary>
        /// Returns how many nodes were added; adding does not request a run, though levels are
        /// recomputed.
        /// </summary>
        public int AddNodes(IEnumerable<IGraphNode> nodes, bool onLoad)
        {
            if (IsDisposed) throw new ObjectDisposedException(ToString());

            // Each node's ID must already carry this graph's ID, as produced by CreateNode.
            if (nodes.NullToEmpty().Any(node => node.ID.GraphID != ID))
                throw new ArgumentException("One of the given nodes doesn't belong to this graph.", nameof(nodes));

            lock (_processLocker)
            {
                // Rejects the whole batch if any incoming NodeID is already registered, before any
                // node is touched.
                if (_nodes.Select(c => c.ID.NodeID).Intersect(nodes.NullToEmpty().Select(c => c.ID.NodeID))
                    .NotEmpty())
                    throw new ArgumentException("One node with that ID is already registered", nameof(nodes));

                var c = 0;
                foreach (var n in nodes.NullToEmpty())
                {
                    // -1 marks the level as unassigned until ReassignNodeLevels runs after the
                    // loop.
                    n.Level = -1;
                    n.Parent = this;
                    AssignEvents(n, true);
                    _nodes.Add(n);
                    // During load, per-node initialization is deferred to InitAfterLoad.
                    if(!onLoad) n.InitAfterLoadOrCreate(false);
                    c++;
                }

                if (c > 0)
                {
                    GraphChanged = true;
                    OnPropertyChanged(new PropertyChangedEventArgs("Nodes", null));

                    // Levels are recomputed once per batch, not per node.
                    GraphAlgorithms.ReassignNodeLevels(this);
                }

                return c;
            }
        }

        public bool RemoveNode(IGraphNode node, bool disposeNode = true) => RemoveNodes(node.ToEnumerable(), disposeNode) > 0;
        /// <summary>
        /// Returns the count of nodes actually removed; nodes not in the graph are skipped, though
        /// edges referencing their ID are still removed.
        /// </summary>
        public int RemoveNodes(IEnumerable<IGraphNode> nodes, bool disposeNode = true)
        {
            if (nodes.NullToEmpty().Any(node => node.ID.GraphID != ID))
                throw new ArgumentException("One of the given nodes doesn't belong to this graph.", nameof(nodes));

            lock (_processLocker)
            {
                var c = 0;
                var edgesToRemove = false;
                foreach (var node in nodes.NullToEmpty())
                {
                    // Materialized with ToList because RemoveEdges changes _edges, which would
                    // otherwise break the enumeration.
                    var edges =
                        Edges.Where(j => j.Source.NodeID == node.ID || j.Target.NodeID == node.ID).ToList();

                    // Passes false for both flags so levels and the run request are handled once
                    // after the loop instead of per node.
                    edgesToRemove |= RemoveEdges(edges, false, false) > 0;

                    // The node is unhooked, orphaned and optionally disposed only when it was
                    // really in the list.
                    if (!_nodes.Remove(node)) continue;
                    c++;

                    // Unassign all events
                    AssignEvents(node, false);

                    node.Parent = null;
                    edgesToRemove = true;
                    // Disposal happens after the graph has detached its handlers and cleared
                    // Parent.
                    if (disposeNode) node.Dispose();
                }

                // Set by any removed edge and by any removed node, so removing even an unconnected
                // node reassigns levels and requests a run.
                if (edgesToRemove)
                {
                    GraphAlgorithms.ReassignNodeLevels(this);
                    OnProcessRequested(null); // Request process if Edges were changed
                }

                if (c > 0)
                {
                    GraphChanged = true;
                    OnPropertyChanged(new PropertyChangedEventArgs("Nodes", null));
                }

                return c;
            }
        }

        /// <summary>
        /// Same unsubscribe-then-subscribe pattern as the bank overload, so handlers never stack.
        /// </summary>
        private void AssignEvents(IGraphNode node, bool assign)
        {
            node.ProcessRequested -= node_ProcessRequested;
            node.NodeChanged -= node_NodeChanged;

            if (assign)
            {
                node.ProcessRequested += node_ProcessRequested;
                node.NodeChanged += node_NodeChanged;
            }
        }

        /// <summary>
        /// Not thread safe
        /// </summary>
        /// <param name="node"></param>
        /// <returns></returns>
        public IGraphNode GetNode(GraphNodeID node)
        {
            // Linear search by ID equality; returns null when no node matches.
            return _nodes.FirstOrDefault(j => j.ID == node);
        }

        /// <summary>
        /// Not thread safe
        /// </summary>
        /// <param name="node"></param>
        /// <returns></returns>
        public IGraphNode GetNodeOrThrow(GraphNodeID node)
        {
            var existing = GetNode(node);
            if (existing == null) throw new ArgumentException("No node with this ID is existing", nameof(node));
            return existing;
        }

        /// <summary>
        /// Both public entry points reassign levels and request a run.
        /// </summary>
        public bool AddEdge(GraphEdge e) => AddEdges(e.ToEnumerable(), true, true) > 0;
        public int AddEdges(IEnumerable<GraphEdge> edges) => AddEdges(edges, true, true);
        /// <summary>
        /// Returns how many new edges were stored; edges already present are skipped and not
        /// counted.
        /// </summary>
        private int AddEdges(IEnumerable<GraphEdge> edges, bool processGraph, bool reassignLevel)
        {
            if (IsDisposed) throw new ObjectDisposedException(ToString());
            lock (this._processLocker)
            {
                // The cycle test covers existing edges plus the whole batch before anything is
                // added, so a cyclic batch leaves the graph unchanged.
                if (GraphAlgorithms.HasCycle(_nodes, _edges.Concat(edges.NullToEmpty())))
                    throw new InvalidOperationException("Adding this edges would create a cyclic graph. This is not allowed.");

                int c = 0;
                foreach (var e in edges.NullToEmpty())
                {
                    // Relies on GraphEdge equality, so an equal edge already present is ignored.
                    if (_edges.Contains(e)) continue;

                    var source = GetNode(e.Source.NodeID);
                    var target = GetNode(e.Target.NodeID);

                    if (source == null || target == null)
                        throw new ArgumentException("Source or Target node doesn't belong to this graph.", nameof(e));

                    // Endpoints are checked one edge at a time; when a node or port is missing the
                    // method throws, and edges stored earlier in the same batch stay in the graph.
                    var outPort = source.Outputs.FirstOrDefault(n => n.ID.PortID == e.Source.PortID);
                    var inPort = target.Inputs.FirstOrDefault(n => n.ID.PortID == e.Target.PortID);
                    if (outPort == null || inPort == null)
                        throw new ArgumentException("Missing port.", nameof(e));

                    _edges.Add(e);
                    c++;

                    // Notify ports if necessary (might be interface assignment may happen outside!)
                    if (source is IEdgeAddConnectNotify s)
                    {
                        // Nodes implementing IEdgeAddConnectNotify learn about the new connection
                        // with the port's ID.
                        s.OutputPortEdgeAdded(outPort.ID);
                    }
                    if (target is IEdgeAddConnectNotify t)
                    {
                        t.InputPortEdgeAdded(inPort.ID);
                    }
                }

                if (c > 0)
                {
                    GraphChanged = true;
                    OnPropertyChanged(new PropertyChangedEventArgs("Edges", null));

                    // Non-short-circuit OR of two bools; levels are recomputed when either flag is
                    // set, so a run never uses stale levels.
                    if (processGraph | reassignLevel)
                    {
                        GraphAlgorithms.ReassignNodeLevels(this);
                    }

                    if (processGraph) OnProcessRequested(null); // Request process if Edges were changed
                }

                return c;
            }
        }

        public bool RemoveEdge(GraphEdge e) => RemoveEdges(e.ToEnumerable(), true, true) > 0;
        public int RemoveEdges(IEnumerable<GraphEdge> e)
        {
            return RemoveEdges(e, true, true);
        }
        /// <summary>
        /// Counts each given edge once even if several equal copies were removed; edges not in the
        /// graph are ignored silently.
        /// </summary>
        private int RemoveEdges(IEnumerable<GraphEdge> edges, bool processGraph, bool reassignLevel)
        {
            lock (this._processLocker)
            {
                int c = 0;
                foreach (var e in edges.NullToEmpty())
                {
                    // Sometimes multiple of the same edges exist (only valid if through software)
                    var removed = false;
                    // Loops until no equal copy remains, because List.Remove drops only the first
                    // match.
                    while (_edges.Contains(e))
                    {
                        if (_edges.Remove(e))
                            removed = true;
                    }

                    if (removed)
                    {
                        c++;

                        // Notify ports if necessary (might be interface assignment may happen outside!)
                        var source = GetNode(e.Source.NodeID);
                        // GetNode returns null for a node already removed, and the is-pattern
                        // below is false for null, so no notification is sent then.
                        var target = GetNode(e.Target.NodeID);

                        if (source is IEdgeRemoveConnectNotify s)
                        {
                            s.OutputPortEdgeRemoved(e.Source);
                        }
                        if (target is IEdgeRemoveConnectNotify t)
                        {
                            t.InputPortEdgeRemoved(e.Target);
                        }
                    }
                }

                if (c > 0)
                {
                    GraphChanged = true;
                    OnPropertyChanged(new PropertyChangedEventArgs("Edges", null));

                    if (processGraph | reassignLevel)
                    {
                        GraphAlgorithms.ReassignNodeLevels(this);
                    }

                    if (processGraph) OnProcessRequested(null); // Request process if Edges were changed
                }

                return c;
            }
        }

        public string ID
        {
            get { return _id; }
        }

        /// <summary>
        /// The static object.Equals handles null on either side, so assigning null to a null name
        /// raises nothing.
        /// </summary>
        public string Name
        {
            get { return _name; }
            set
            {
                if (IsDisposed) throw new ObjectDisposedException(ToString());
                // Only an actual change raises PropertyChanged with the new value.
                if (!Equals(value, _name))
                {
                    _name = value;
                    OnPropertyChanged(new PropertyChangedEventArgs("Name", value));
                }
            }
        }

        /// <summary>
        /// Not thread safe
        /// </summary>
        public ReadOnlyCollection<IGraphNode> Nodes => _nodes.AsReadOnly();

        /// <summary>
        /// Not thread safe
        /// </summary>
        public ReadOnlyCollection<GraphEdge> Edges => _edges.AsReadOnly();

        /// <summary>
        /// Builds a fresh metadata list on every access, including current port values and edge
        /// targets.
        /// </summary>
        System.Collections.ObjectModel.ReadOnlyCollection<NodeMetadata> IGUIGraph.Nodes => Nodes.Select(GetMetadata).ToList().AsReadOnly();

        /// <summary>
        /// Returns a copy of the node's parameters, or null for an unknown node.
        /// </summary>
        System.Collections.Generic.List<GenericParameter> IGUIGraph.GetNodeParameters(GraphNodeID nodeId)
        {
            var node = GetNode(nodeId);
            return node == null ? null : new System.Collections.Generic.List<GenericParameter>(node.Parameters);
        }

        /// <summary>
        /// Non-GraphNodeParameter arguments throw even before the node is looked up; an unknown
        /// node yields null.
        /// </summary>
        object IGUIGraph.getNodeParameter(GraphNodeID nodeId, GenericParameter parameter)
        {
            if (!(parameter is GraphNodeParameter)) throw new ArgumentException("Parameter needs to be of type GraphNodeParameter");

            var node = GetNode(nodeId);
            return node?.getParameter((GraphNodeParameter)parameter);
        }

        /// <summary>
        /// Returns null for an unknown node, otherwise the node's own result.
        /// </summary>
        bool? IGUIGraph.setNodeParameter(GraphNodeID nodeId, GenericParameter parameter, object value)
        {
            if (!(parameter is GraphNodeParameter)) throw new ArgumentException("Parameter needs to be of type GraphNodeParameter");

            var node = GetNode(nodeId);
            var change = node?.setParameter((GraphNodeParameter)parameter, value);
            // Only a confirmed change requests a run, with the node as requester, and reports the
            // new value to listeners.
            if (change == true)
            {
                OnProcessRequested(node);
                OnPropertyChanged(new ItemParameterChangedEventArgs("NodeParameter", nodeId.NodeID, parameter, value));
            }

            return change;
        }

        /// <summary>
        /// Raises no events and requests no run, whatever the result.
        /// </summary>
        bool? IGUIGraph.testNodeParameter(GraphNodeID nodeId, GenericParameter parameter, object value)
        {
            if (!(parameter is GraphNodeParameter)) throw new ArgumentException("Parameter needs to be of type GraphNodeParameter");

            var node = GetNode(nodeId);
            return node?.testParameter((GraphNodeParameter)parameter, value);
        }

        /// <summary>
        /// Input port metadata comes first in the ports array, then output port metadata.
        /// </summary>
        private NodeMetadata GetMetadata(IGraphNode node)
        {
            var ports = node.Inputs.Select(GetMetadata).Concat(node.Outputs.Select(GetMetadata)).ToArray();
            // Defaults to InOut; InputNode and OutputNode override the type.
            var type = ENodeType.InOut;
            if (node is InputNode) type = ENodeType.Input;
            if (node is OutputNode) type = ENodeType.Output;

            // Wrapper nodes use the constructor overload that also carries their MemberInputValue.
            if (node is org.symefen.lumos.Kernel.Input.v2.InputClass.IWrapperGraphNode)
                return new NodeMetadata(node.ID, node.Name, ((node as org.symefen.lumos.Kernel.Input.v2.InputClass.IWrapperGraphNode).MemberInputValue), type, node.Type, node.Description, node.Category, ports);
            else
                return new NodeMetadata(node.ID, node.Name, type, node.Type, node.Description, node.Category, ports);
        }

        /// <summary>
        /// The true flag marks an input port; no connection list is given, since edge targets are
        /// listed on the output side.
        /// </summary>
        private PortMetadata GetMetadata(IGraphNodeInputPort port)
        {
            var pm = new PortMetadata(port.ID, port.DisplayName, port.ShortName, port.Description, port.ShortDescription, true, port.IsDefaultHidden, null);
            pm.LastValue = port.Value.ObjectToString();
            pm.Category = port.CategoryFunc?.Invoke();
            return pm;
        }

        private PortMetadata GetMetadata(IGraphNodeOutputPort port)
        {
            // Lists the target port IDs of every edge leaving this output port.
            var pm = new PortMetadata(port.ID, port.DisplayName, port.ShortName, port.Description, port.ShortDescription, false, port.IsDefaultHidden,
                Edges.Where(c => c.Source == port.ID).Select(c => c.Target).ToArray());
            pm.LastValue = port.Value.ObjectToString();
            pm.Category = port.CategoryFunc?.Invoke();
            return pm;
        }

        /// <summary>
        /// Forwards a node's request as this graph's request, naming the node as requester.
        /// </summary>
        private void node_ProcessRequested(object sender, EventArgs e)
        {
            var node = sender as IGraphNode;
            if (node == null) return;

            // A node that no longer names this graph as Parent gets its handlers detached on its
            // next event.
            if (!ReferenceEquals(node.Parent, this))
            {
                AssignEvents(node, false);
                return;
            }

            OnProcessRequested(node);
        }

        private void node_NodeChanged(object sender, EventArgs e)
        {
            var node = sender as IGraphNode;
            if (node == null) return;

            // Same lazy detach as for process requests.
            if (!ReferenceEquals(node.Parent, this))
            {
                // Node is not beeing hosted by this graph anymore!
                AssignEvents(node, false);
                return;
            }

            // Any node change is reported as a change of the whole Nodes collection.
            OnPropertyChanged(new PropertyChangedEventArgs("Nodes", null));
        }

        protected virtual void OnPropertyChanged(PropertyChangedEventArgs args)
        {
            PropertyChanged?.Invoke(this, args);
        }

        /// <summary>
        /// Requests are dropped while the graph is not processable; a null node means the graph
        /// itself asked, as after edge or bank changes.
        /// </summary>
        protected void OnProcessRequested(IGraphNode node)
        {
            if (ActiveForProcess) ProcessRequested?.Invoke(this, new ProcessRequestEventArgs(node));
        }

        /// <summary>
        /// Raised by Process after releasing the lock.
        /// </summary>
        protected void OnProcessDone(ProcessDoneEventArgs args)
        {
            ProcessDone?.Invoke(this, args);
        }

        public override string ToString()
        {
            return "Graph: " + Name;
        }

        /// <summary>
        /// Equality is by ID alone against any IGraph, regardless of contents or concrete type.
        /// </summary>
        public override bool Equals(object obj)
        {
            // ReSharper disable once AssignNullToNotNullAttribute
            return obj is IGraph b && Equals(ID, b.ID);
        }

        /// <summary>
        /// Subscribers are cleared first so events raised while nodes are disposed reach no outside
        /// listener; Disposed itself is kept and fired last.
        /// </summary>
        protected override void DisposeHook(bool disposing)
        {
            // Disconnect all events
            ProcessRequested = null;
            ProcessDone = null;
            PropertyChanged = null;

            // Edges are then cleared without IEdgeRemoveConnectNotify calls, and every node is
            // disposed before the node list is emptied.
            base.DisposeHook(disposing);

            // First remove all edges
            // Remove all edges, without cause problems
            _edges.Clear();

            // Remove all nodes and dispose them
            _nodes.ForEach(n => n.Dispose());
            // Nodes keep their Parent and graph handlers here, but those handlers find
            // PropertyChanged and ProcessRequested already null.
            _nodes.Clear();

            // Fired after nodes and edges are gone, so handlers see an empty graph.
            Disposed?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// Runs nodes from startlevel upward; lower levels are assumed to hold valid outputs
        /// already unless GraphChanged forces a full run from 0.
        /// </summary>
        public void Process(int startlevel = 0)
        {
            // Returns silently without raising ProcessDone or counting the run.
            if (IsDisposed) return;

            if (!ActiveForProcess) return;

            // Collects every output value, every changed target input and the remaining inputs of
            // each processed node, keyed by port ID.
            var args = new ProcessDoneEventArgs();

            int globalMaxLevel;
            ReadOnlyCollection<IGraphNode> nodes;
            IEnumerable<IGraphNode> q;
            IGraphNode[] processedNodes;
            ILookup<GraphNodePortID, GraphEdge> edgeLUT;
            NodeProcessContext context;
            int p;
            int r;
            IGraphNode t;
            object value;
            IEnumerable<GraphEdge> edges;
            IGraphNode targetNode;
            IGraphNodeInputPort targetPort;

            // DO not allow to remove nodes / edges while processing!
            lock (_processLocker)
            {
                // A structural change makes partial runs invalid, so processing starts over at the
                // lowest level.
                if (GraphChanged) startlevel = 0;

                var level = startlevel;
                // Grows whenever a changed value reaches a deeper node, extending the loop; e.g.
                // start 0 with a change reaching a level-2 node raises it to 2, so levels 1 and 2
                // run.
                globalMaxLevel = startlevel; // maxlevel might rise

                // Snapshot of the current node list, read once under the lock.
                nodes = Nodes;

                // Targets whose input changed this run; the deferred query q captures this set and
                // level, so each loop pass re-evaluates it for the current level: every node at
                // startlevel runs, later levels only run nodes listed here.
                var processNodeFilter = new HashSet<GraphNodeID>();

                // Find nodes, whose level is relevant for processing
                q = nodes.Where(c => c.Level == level && (level == startlevel || processNodeFilter.Contains(c.ID)));

                // Reused per level; sized to the node count since no level can hold more nodes
                // than that.
                processedNodes = new IGraphNode[nodes.Count];

                // Prepare dictionary for edges in the graph 
                // Edge source is dictionary key
                edgeLUT = Edges.ToLookup(c => c.Source);

                // Process
                context = new NodeProcessContext();
                // The edge lookup built above keys edges by source port and is a snapshot, so
                // removing an invalid edge during the loop does not disturb it.
                while (level <= globalMaxLevel)
                {
                    // Counts nodes processed at this level; processedNodes[0..p) is valid
                    // afterwards.
                    p = 0;

                    // Foreach node to be executed this round...
                    foreach (var node in q)
                    {
                        // All nodes at a level run before any value is propagated, so nodes at one
                        // level don't see each other's new outputs.
                        node.process(context);
                        processedNodes[p++] = node;
                    }

                    // Pass all outputs to the right inputs
                    for (r = 0; r < p; r++)
                    {
                        // Propagation happens per processed node after the whole level has run.
                        t = processedNodes[r];
                        foreach (var output in t.Outputs)
                        {
                            // Each output is recorded even when it has no outgoing edge.
                            value = output.Value;
                            args.SetValues[output.ID] = value;

                            // Skip if no edge is from this output
                            if (!edgeLUT.Contains(output.ID)) continue;

                            // Edge found - find target port

                            // Called for every connected edge
                            edges = edgeLUT[output.ID];
                            // One output can feed several targets; each is checked separately.
                            foreach (var edge in edges)
                            {
                                // An edge whose target node or port no longer resolves is removed;
                                // RemoveEdge re-enters the held lock and also requests a new run.
                                targetNode = GetNode(edge.Target.NodeID);
                                targetPort = targetNode?.Inputs.FirstOrDefault(c => c.ID == edge.Target);
                                if (targetPort == null)
                                {
                                    // Logged before removal; the loop then continues with the next
                                    // edge.
                                    log.Warn("Invalid Edge in Process. Robust code is removing it.");
                                    // Invalid Edge! Get outta here!
                                    RemoveEdge(edge);
                                    continue;
                                }

                                // Allow change
                                if (!Equals(targetPort.Value, value) || GraphChanged)
                                {
                                    // Reached when the value differs or GraphChanged forces
                                    // propagation; the target is queued for its level, and the
                                    // loop end extends if that level is deeper.
                                    globalMaxLevel = Math.Max(globalMaxLevel, targetNode.Level);
                                    processNodeFilter.Add(targetNode.ID);
                                    targetPort.Value = value;
                                    args.SetValues[targetPort.ID] = targetPort.Value;
                                }
                            }
                        }
                        
                        // Save values
                        foreach (var input in t.Inputs.Where(c => !args.SetValues.ContainsKey(c.ID)))
                        {
                            // Inputs not already set by propagation are recorded with their
                            // current values, so the result holds every input of every processed
                            // node.
                            args.SetValues[input.ID] = input.Value;
                        }
                    }

                    // Levels with no qualifying nodes are simply passed through until
                    // globalMaxLevel.
                    level++;
                }

                // Reset graphchanged
                GraphChanged = false;

                // Counted only for runs that reached this point; GraphChanged was cleared just
                // before, so the next run may start above level 0.
                _processCounter++;
            }

            // Raised outside the lock, so handlers may mutate the graph without blocking other
            // callers.
            OnProcessDone(args);
        }
    }

    /// <summary>
    /// Result of one Process run, handed to ProcessDone subscribers.
    /// </summary>
    public class ProcessDoneEventArgs : EventArgs
    {
        /// <summary>
        /// Later writes for the same port overwrite earlier ones, so the last value seen in the run
        /// wins.
        /// </summary>
        public Dictionary<GraphNodePortID, object> SetValues { get; } = new Dictionary<GraphNodePortID, object>();
    }

    public class ProcessRequestEventArgs : EventArgs
    {
        /// <summary>
        /// Null when the graph itself requested processing, e.g. after edge changes, bank
        /// assignment or activation.
        /// </summary>
        public readonly IGraphNode Requester;
        public ProcessRequestEventArgs(IGraphNode node)
        {
            Requester = node;
        }
    }
}
