/*
 * Holds the kernel's single input manager. It registers input sources, sinks and input class
 * providers, keeps the project's banks and graphs as project resources, and runs graph processing
 * on worker threads. Value changes on input ports, process requests from graphs, bank activation
 * and project loading all put a graph ID and a level into one shared queue. That queue doubles as
 * the monitor that the worker loops wait on. Each worker takes an entry, locks that graph and
 * calls Process on it, then raises GraphProcessed from a separate task. Banks store only graph IDs
 * when saved, and on load a bank keeps those IDs that GetGraph can resolve at that moment.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Drawing;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using log4net;
using org.symefen.lumos.Kernel.Electricity;
using org.symefen.lumos.Kernel.Exceptions;
using org.symefen.lumos.Kernel.Input.v2.Adaptor;
using org.symefen.lumos.Kernel.Input.v2.Bank;
using org.symefen.lumos.Kernel.Input.v2.InputClass;
using org.symefen.lumos.Kernel.Input.v2.Worker;
using org.symefen.lumos.Kernel.Messaging;
using org.symefen.lumos.Kernel.Messaging.Message;
using org.symefen.lumos.Kernel.Messaging.Message.Input.v2;
using org.symefen.lumos.Kernel.Messaging.Producer;
using org.symefen.lumos.Kernel.Naming;
using org.symefen.lumos.Kernel.Resource;
using org.symefen.lumos.Kernel.Run;
using org.symefen.lumos.src.Kernel.Input.v2;
using LumosLIB.Tools;
using LumosLIB.Tools.Collections;
using org.symefen.lumos.Kernel.AssemblyScan;
using org.symefen.lumos.Kernel.Project;
using org.symefen.lumos.Kernel.Settings;
using LumosLIB.Tools.I18n;
using LumosLIB.Kernel;
using EChangeType = org.symefen.lumos.Kernel.Messaging.Message.AbstractChangedMessage.EChangeType;

namespace org.symefen.lumos.Kernel.Input.v2
{
    /// <summary>
    /// Singleton manager that implements the kernel, GUI, project-resource, messaging and
    /// console-menu interfaces. The private constructor and the static field below make
    /// managerInstance the only instance.
    /// </summary>
    public sealed class InputManager : AbstractInputManager, ILumosProjectManager, ILumosManager, IManager,
        IMessageProducer, IInputManager, IGUIInputManager, IKernelInputManager,
        IProjectResourceUser<IBank>, IProjectResourceUser<IGraph>, IConsoleMenuProvider
    {
        /// <summary>
        /// Settings key for the number of graph worker threads that initialize starts. Any value
        /// below 2 still yields one worker, because the start loop is a do-while.
        /// </summary>
        public static readonly string GRAPH_PROCESS_DEGREE_SETTING = "INPUT.GRAPH_PROCESS_DEGREE";

        /// <summary>
        /// Created during type initialization. The instance does nothing until the manager
        /// framework calls IManager.initialize on it.
        /// </summary>
        private static readonly InputManager managerInstance = new InputManager();

        /// <summary>
        ///     Liefert die Singelton Instanz des Managers.
        /// </summary>
        public static IInputManager getInstance()
        {
            return managerInstance;
        }

        #region Events

        /// <summary>
        /// Raised after each graph run with the port values that run set, formatted as strings. It
        /// is raised from a pool task, so subscribers do not run on a graph worker thread.
        /// </summary>
        public event LumosMessageEvent GraphProcessed;

        /// <summary>
        /// Raised with a change message when a source is added or removed. RegisterSinkProxy also
        /// sends sink values through InputSinkChanged, which is declared next.
        /// </summary>
        public event LumosMessageEvent InputSourceChanged;
        public event LumosMessageEvent InputSinkChanged;
        public event LumosMessageEvent InputClassProviderChanged;

        /// <summary>
        /// BankChanged carries a message form of an add or remove. BankAdded and BankRemoved carry
        /// the bank object itself, and both kinds are raised from the same project-resource
        /// handlers.
        /// </summary>
        public event LumosMessageEvent BankChanged;
        public event EventHandler<BankEventArgs> BankAdded;
        public event EventHandler<BankEventArgs> BankRemoved;

        public event EventHandler<GraphEventArgs> GraphAdded;
        public event EventHandler<GraphEventArgs> GraphRemoved;

        #endregion

        #region Intermediate Structures
        /// <summary>
        /// Maps factory ID to factory. RegisterGraphNodeFactory keeps node types unique across all
        /// entries, so CreateNode and graph loading can take the first factory that lists a type.
        /// </summary>
        private readonly Dictionary<string, INodeFactory> nodeFactories = new Dictionary<string, INodeFactory>();
        /// <summary>
        /// Builds the InputNode and OutputNode placeholders that link graphs to registered sources
        /// and sinks. These two types never go through nodeFactories.
        /// </summary>
        private readonly InputOutputNodeFactory ioFac = new InputOutputNodeFactory();

        /// <summary>
        /// Pending work keyed by graph ID, with the level of the request as the value.
        /// ReplaceLevelCheck is passed in as the replace rule. The object is also the monitor that
        /// QueueGraphForProcess pulses and that idle workers wait on.
        /// </summary>
        private readonly ConcurrentDictionarySet<string, int> graphsToProcess =
            new ConcurrentDictionarySet<string, int>(ReplaceLevelCheck);

        /// <summary>
        /// Rolling process times per graph ID, 100 samples each. Workers create an entry on a
        /// graph's first timed run, Graphs_ItemRemoved drops it, and the console "graphs" command
        /// reads it.
        /// </summary>
        private readonly ConcurrentDictionary<string, AverageRoundBuffer> _avgGraphProcessTime =
            new ConcurrentDictionary<string, AverageRoundBuffer>();

        /// <summary>
        /// Every adapter-graph build asks each factory in this list for a quality, and the best
        /// non-negative one fills the graph.
        /// </summary>
        private readonly List<IAdaptorGraphFactory> _adaptorGraphFactories = new List<IAdaptorGraphFactory>();

        /// <summary>
        /// Counts workers currently inside ProcessGraphs. It is changed only through Interlocked
        /// and is read by GraphProcessWorking.
        /// </summary>
        private int _graphProcessThreadsRunning;

        /// <summary>
        /// Both resources stay null until initialize registers them with the project manager.
        /// Members that read them check for null first, returning empty or null, or they throw
        /// InvalidOperationException.
        /// </summary>
        private IProjectResource<IBank> _banks;
        private IProjectResource<IGraph> _graphs;

        #endregion

        #region ctor
        // private CTOR to prevent duplicate Instances
        private InputManager() { }

        /// <summary>
        /// While true, QueueGraphForProcess drops every request instead of queuing it. loadProject
        /// sets it before containers load and clears it at the end.
        /// </summary>
        private bool GraphProcessBlocked { get; set; }
        /// <summary>
        /// True only when processing is not blocked and at least one worker loop is running.
        /// </summary>
        public bool GraphProcessWorking => !GraphProcessBlocked && _graphProcessThreadsRunning > 0;
        #endregion

        #region Helper
        
        /// <summary>
        /// Replace rule for the queue: it answers true only when the new level is lower than the
        /// stored one. For example, stored 3 and new 1 gives true, stored 1 and new 3 gives false,
        /// and equal levels give false.
        /// </summary>
        private static bool ReplaceLevelCheck(string key, int currentLevel, int newLevel)
        {
            return newLevel < currentLevel;
        }

        private int GraphProcessWaitTime => 10;

        #endregion

        #region ILumosProjectManager Implementation

        /// <summary>
        /// Both flags are set, so loadProject is called once before containers load and once at the
        /// end. The switch in loadProject handles each call.
        /// </summary>
        ELoadTime ILumosProjectManager.LoadTime => ELoadTime.BEFORE_CONTAINERS | ELoadTime.AT_END;

        /// <summary>
        /// Always reports clean. Banks and graphs are stored through the project resources
        /// registered in initialize, not through saveProject.
        /// </summary>
        bool ILumosProjectManager.Dirty => false;

        void ILumosProjectManager.closeProject(LumosIOContext context)
        {
            log.Debug("closeProject KernelInputManager.");
        }

        /// <summary>
        /// The first call blocks queuing so that node and edge loading cannot trigger processing.
        /// The second call repairs and restarts the graphs once every resource is present.
        /// </summary>
        void ILumosProjectManager.loadProject(LumosIOContext context, ELoadTime time)
        {
            log.Debug("loadProject KernelInputManager: {0}", time);
            switch (time)
            {
                case ELoadTime.BEFORE_CONTAINERS:
                    GraphProcessBlocked = true;
                    break;
                case ELoadTime.AT_END:
                    // Guarantees that a project always ends loading with at least one bank.
                    if (RegisteredBanks.Empty())
                    {
                        CreateNewBank();
                    }

                    // Unblocks before the queuing below, because QueueGraphForProcess drops
                    // requests while blocked.
                    GraphProcessBlocked = false;
                    // Works on a copy, because RemoveAdapterGraph changes _graphs while the
                    // orphans are removed.
                    var nonResolvableGraphs = Graphs.ToList();
                    // A graph whose ParentBank is null belongs to no loaded bank. That happens
                    // when no bank listed its ID in Banks.xml.
                    var orphanedGraps = nonResolvableGraphs.Where(c => c.ParentBank == null).ToList();
                    if (orphanedGraps.Count > 0)
                    {
                        // Format argument 1 is a newline, so the names start on the line after the
                        // message, one per line.
                        log.Warn(
                            "Following Graphs are orphaned and will be removed: {1}{0}",
                            orphanedGraps.Select(c => c.Name).Implode(Environment.NewLine),
                            Environment.NewLine);
                        orphanedGraps.ForEach(c => RemoveAdapterGraph(c.ID));
                    }

                    // Drops the orphans from the local copy as well, so the removed graphs are not
                    // initialized or queued below.
                    nonResolvableGraphs.RemoveAll(c => c.ParentBank == null);
                    nonResolvableGraphs.ForEach(c => c.InitAfterLoad());
                    // Every remaining graph is queued at level 0, whether or not it is active.
                    nonResolvableGraphs.ForEach(c => { QueueGraphForProcess(c.ID); });
                    break;
            }
        }

        void ILumosProjectManager.saveProject(LumosIOContext context)
        {
            log.Debug("saveProject KernelInputManager.");
        }

        #endregion

        #region IManager Implementation

        /// <summary>
        /// The order matters here. Naming and messaging come first, then the project resources and
        /// their handlers, then node factories and input class providers. initializeManager runs
        /// only after all of these, and the worker threads start last.
        /// </summary>
        void IManager.initialize()
        {
            KernelRunManager.getInstance().registerConsoleMenuProvider(this, false);
            NamingManager.getInstance().registerMapping("InputManager", lookupInputManager);
            NamingManager.getInstance().registerMapping("Source", lookupSources);
            NamingManager.getInstance().registerMapping("Sink", lookupSinks);
            NamingManager.getInstance().registerMapping("Bank", lookupBanks);
            NamingManager.getInstance().registerMapping("Graph", lookupGraphs);

            MessageManager.getInstance().registerMessageProducer(this);

            // Both resources use the manager itself as IProjectResourceUser, so the SaveItem and
            // LoadItem implementations below do the serialization.
            _graphs = ProjectManager.getInstance().registerProjectResource<IGraph>("Graphs.xml", "Graphs", this,
                "Graphs");
            _banks = ProjectManager.getInstance().registerProjectResource<IBank>("Banks.xml", "Banks", this,
                "Banks");

            // Graph handlers act only for items of the current project. The bank handlers below
            // are attached without that filter.
            _graphs.ItemAdded += (o, args) => { if (args.CurrentProject) Graphs_ItemAdded(args.Item); };
            _graphs.ItemRemoved += (o, args) => { if (args.CurrentProject) Graphs_ItemRemoved(args.Item); };
            _banks.ItemAdded += OnBankAdded;
            _banks.ItemRemoved += OnBankRemoved;

            // The worker node factory is also an assembly listener. It is registered with the
            // assembly manager before its node types go into nodeFactories.
            WorkerNodeFactory workerNodeFactory = new WorkerNodeFactory();
            AssemblyManager.getInstance().registerAssemblyListener(workerNodeFactory);
            RegisterGraphNodeFactory(workerNodeFactory);

            // Each provider goes through RegisterKernelInputClassProvider, so each gets its
            // ClassChanged handler and raises an ADD message.
            RegisterKernelInputClassProvider(new SceneListInputClass());
            RegisterKernelInputClassProvider(new BankInputClass());
            RegisterKernelInputClassProvider(new ExecutorInputClass());
            RegisterKernelInputClassProvider(new ExecutorPageInputClass());
            RegisterKernelInputClassProvider(new DynamicExecutorInputClass());
            RegisterKernelInputClassProvider(new ProgrammerInputClass());
            RegisterKernelInputClassProvider(new GrandMasterInputClass());
            RegisterKernelInputClassProvider(new GroupMasterInputClass());
            RegisterKernelInputClassProvider(new ParameterMasterInputClass());
            RegisterKernelInputClassProvider(new SpeedMasterInputClass());
            RegisterKernelInputClassProvider(new org.symefen.lumos.src.Kernel.Input.v2.InputClass.General.GeneralInputClass());

            RegisterAdaptorGraphFactory(new LumosAdaptorGraphFactory());

            // Workers start after this call, and their loop runs only while IsInitialized holds.
            initializeManager();

            // The do-while always starts one worker and then more while i stays within the
            // setting. A setting of 4 starts workers 1 to 4 and logs 4. A setting of 0 or a
            // negative value starts worker 1 only and logs 1.
            int i = 1;
            int settingsDegree = SettingsManager.getInstance()
                .getSetting<int>(ESettingsType.SOFTWARE_SETTINGS, GRAPH_PROCESS_DEGREE_SETTING, false);
            do
            {
                // Each worker runs ProcessGraphs as a blocking thread action. ProcessGraphs throws
                // if its context does not allow blocking, because it waits on a monitor.
                ILumosRunable thr = ThreadManager.getInstance().ProcessAction(ProcessGraphs, EActionType.THREAD, 0);
                thr.Name = "Process Graphs Worker " + i;
                thr.Start();
            } while (++i <= settingsDegree);
            log.Debug("Running {0} Graph processing workers", i - 1);
        }

        void IManager.shutdown()
        {
            // Runs before the pulse, so that woken workers can see that the manager is no longer
            // initialized and leave their loops.
            shutdownManager();

            lock (graphsToProcess)
            {
                // PulseAll wakes every worker waiting in ProcessGraphs. Pulse would wake only one,
                // and the others would keep blocking.
                Monitor.PulseAll(graphsToProcess);
            }

            // Unregister stuff stuff
            MessageManager.getInstance().deregisterMessageProducer(this);
            NamingManager.getInstance().deregisterMapping("InputManager");
            NamingManager.getInstance().deregisterMapping("Source");
            NamingManager.getInstance().deregisterMapping("Sink");
            NamingManager.getInstance().deregisterMapping("Bank");
        }

        bool IManager.IsInitialized => IsInitialized;

        /// <summary>
        /// Managers this one depends on, returned as a new read-only list on each access.
        /// </summary>
        ReadOnlyCollection<Type> IManager.ManagerDependencies
        {
            get
            {
                var b = new List<Type>() {
                    typeof(MessageManager),
                    typeof(NamingManager),
                    typeof(ResourceManager),
                    typeof(GUISession.SessionManager),
                    typeof(ThreadManager),
                    typeof(ProjectManager),
                    typeof(AssemblyManager),
                    typeof(SettingsManager)
                };

                return b.AsReadOnly();
            }
        }
        #endregion

        #region Naming

        /// <summary>
        /// Naming lookups get the full path split into parts, plus a pointer to the first part
        /// after the mapping name. When pointer equals the length, the path ends at this mapping.
        /// </summary>
        private object lookupInputManager(string[] parts, int pointer)
        {
            if (parts.Length == pointer) return this;
            // else
            return null;
        }

        /// <summary>
        /// With no remaining parts, returns all sources. Otherwise the remaining parts are joined
        /// back with the separator, so a source ID may itself contain the separator. For example,
        /// "a" and "b" become "a", the separator, then "b".
        /// </summary>
        private object lookupSources(string[] parts, int pointer)
        {
            if (parts.Length == pointer)
            {
                IEnumerable<IInputSource> sources = RegisteredSources;
                // Returns the collection as is when it is already read-only. Otherwise it returns
                // a read-only copy, so callers cannot change the registration list.
                return sources as ReadOnlyCollection<IInputSource> ?? sources.ToList().AsReadOnly();
            }
            // else
            string id = parts.Skip(pointer)
                .Implode(LumosConstants.NAMING_PATH_SEPERATOR_CHAR);
            IInputSource f =
                RegisteredSources.FirstOrDefault(p => p.ID.Equals(id));
            return f;
        }

        /// <summary>
        /// Same scheme as lookupSources, applied to the registered sinks.
        /// </summary>
        private object lookupSinks(string[] parts, int pointer)
        {
            if (parts.Length == pointer)
            {
                IEnumerable<IInputSink> sinks = RegisteredSinks;
                return sinks as ReadOnlyCollection<IInputSink> ?? sinks.ToList().AsReadOnly();
            }
            // else
            string id = parts.Skip(pointer)
                .Implode(LumosConstants.NAMING_PATH_SEPERATOR_CHAR);
            IInputSink f =
                RegisteredSinks.FirstOrDefault(p => p.ID.Equals(id));
            return f;
        }

        /// <summary>
        /// Unlike sources and sinks, only the single part at the pointer is taken as the bank ID,
        /// and any further parts are ignored.
        /// </summary>
        private object lookupBanks(string[] parts, int pointer)
        {
            if (parts.Length == pointer)
            {
                IEnumerable<IGUIBank> banks = RegisteredBanks;
                return banks as ReadOnlyCollection<IGUIBank> ?? banks.ToList().AsReadOnly();
            }
            // else
            IGUIBank f =
                RegisteredBanks.FirstOrDefault(p => p.ID.Equals(parts[pointer]));
            return f;
        }

        /// <summary>
        /// A path ending here lists all graphs. "PreviewValues" followed by a graph ID returns a
        /// map from each input and output port ID to its preview string. Any other part is taken as
        /// a graph ID.
        /// </summary>
        private object lookupGraphs(string[] parts, int pointer)
        {
            if (parts.Length == pointer) return Graphs.Cast<IGUIGraph>().ToList().AsReadOnly();
            // else
            if (Equals(parts[pointer], "PreviewValues") && parts.Length > pointer + 1)
            {
                IGraph graph = GetGraph(parts[pointer + 1]);
                if (graph == null) return null;

                return graph.Nodes.SelectMany(c => c.Inputs.Cast<IGraphNodePort>().Concat(c.Outputs))
                    .ToDictionary(c => c.ID, c => FormatValueForGraphPreview(c.Value));
            }
            return GetGraph(parts[pointer]);
        }
        #endregion

        #region Source Sink Management

        /// <summary>
        /// The ADD message is sent only when the base class actually registered the source, so a
        /// refused duplicate raises no event.
        /// </summary>
        public override bool RegisterSource(IInputSource source)
        {
            bool registered = base.RegisterSource(source);
            if (registered) OnSourceChanged(new InputSourceChangedMessage(source.ID, EChangeType.ADD));
            return registered;
        }

        public override bool UnregisterSource(IInputSource source, bool dispose = true)
        {
            bool unregistered = base.UnregisterSource(source, dispose);
            if (unregistered) OnSourceChanged(new InputSourceChangedMessage(source.ID, EChangeType.REMOVE));
            return unregistered;
        }

        /// <summary>
        /// Reattaches any InputNode whose LastSourceID equals the new source's ID. A graph loaded
        /// before its source appeared thus gets its source back as soon as the source registers.
        /// </summary>
        protected override void OnSourceRegistering(IInputSource src)
        {
            base.OnSourceRegistering(src);

            //Mark IInputNodes with this source
            foreach (IGraph graph in Graphs)
            {
                IEnumerable<InputNode> nodes = graph.Nodes.OfType<InputNode>()
                    .Where(c => Equals(c.LastSourceID, src.ID));
                nodes.ForEach(c => c.Source = src, false);
            }
        }

        /// <summary>
        /// Detaches every InputNode still bound to this source object. The nodes stay in their
        /// graphs, with their Source set to null.
        /// </summary>
        protected override void OnSourceRemoving(IInputSource src)
        {
            base.OnSourceRemoving(src);
            foreach (IGraph graph in Graphs)
            {
                IEnumerable<InputNode> nodes = graph.Nodes.OfType<InputNode>()
                    .Where(c => c.Source == src);
                nodes.ForEach(c => c.Source = null, false);
            }
        }

        /// <summary>
        /// Mirrors RegisterSource: InputSinkChanged ADD is raised only on a successful
        /// registration.
        /// </summary>
        public override bool RegisterSink(IInputSink sink)
        {
            bool registered = base.RegisterSink(sink);
            if (registered) OnSinkChanged(new InputSinkChangedMessage(sink.ID, EChangeType.ADD));
            return registered;
        }

        public override bool UnregisterSink(IInputSink sink, bool dispose = true)
        {
            bool unregistered = base.UnregisterSink(sink, dispose);
            if (unregistered) OnSinkChanged(new InputSinkChangedMessage(sink.ID, EChangeType.REMOVE));
            return unregistered;
        }

        /// <summary>
        /// Reattaches every OutputNode whose LastSinkID matches, just as OnSourceRegistering does
        /// for input nodes.
        /// </summary>
        protected override void OnSinkRegistering(IInputSink sink)
        {
            base.OnSinkRegistering(sink);

            // Mark OutputNodes with this sink
            foreach (IGraph graph in Graphs)
            {
                IEnumerable<OutputNode> nodes = graph.Nodes.OfType<OutputNode>()
                    .Where(c => Equals(c.LastSinkID, sink.ID));
                nodes.ForEach(c => c.Sink = sink, false);
            }
        }

        /// <summary>
        /// Clears the Sink of every output node bound to this sink object, leaving the nodes in
        /// place.
        /// </summary>
        protected override void OnSinkRemoving(IInputSink sink)
        {
            base.OnSinkRemoving(sink);

            // Unmark OutputNodes with this sink
            foreach (IGraph graph in Graphs)
            {
                IEnumerable<OutputNode> nodes = graph.Nodes.OfType<OutputNode>()
                    .Where(c => c.Sink == sink);
                nodes.ForEach(c => c.Sink = null, false);
            }
        }

        /// <summary>
        /// ClassChanged is subscribed only when registration succeeds, so a provider that is
        /// rejected does not get a second handler.
        /// </summary>
        public bool RegisterKernelInputClassProvider(IKernelInputClassProvider provider)
        {
            bool registered = base.RegisterInputClassProvider(provider);
            if (registered)
            {
                provider.ClassChanged += Provider_ClassChanged;
                OnInputClassProviderChanged(
                    new InputClassProviderChangedMessage(provider.ID, EChangeType.ADD));
            }

            return registered;
        }

        /// <summary>
        /// Turns a provider's ClassChanged into a CHANGE message. A sender that is not a kernel
        /// provider is ignored.
        /// </summary>
        private void Provider_ClassChanged(object sender, EventArgs e)
        {
            IKernelInputClassProvider provider = sender as IKernelInputClassProvider;
            if (provider == null) return;
            OnInputClassProviderChanged(
                new InputClassProviderChangedMessage(provider.ID, EChangeType.CHANGE));
        }

        private void OnSourceChanged(InputSourceChangedMessage m)
        {
            InputSourceChanged?.Invoke(m);
        }

        private void OnSinkChanged(InputSinkChangedMessage m)
        {
            InputSinkChanged?.Invoke(m);
        }

        private void OnBankChanged(BankChangedMessage m)
        {
            BankChanged?.Invoke(m);
        }

        private void OnInputClassProviderChanged(InputClassProviderChangedMessage m)
        {
            InputClassProviderChanged?.Invoke(m);
        }
        #endregion

        #region Graphs

        /// <summary>
        /// Builds the list inside the lock, so the factory map cannot change while it is
        /// enumerated. Hidden node types are left out.
        /// </summary>
        public override IEnumerable<NodeMetadata> AvailableNodes
        {
            get
            {
                lock (nodeFactories)
                {
                    return nodeFactories.Values.SelectMany(c => c.AvailableNodes).Where(c => !c.Hidden)
                        .Select(c => c.ToNodeMetadata()).ToList();
                }
            }
        }

        /// <summary>
        /// Empty until initialize creates the graph resource, so callers never see null.
        /// </summary>
        public IEnumerable<IGraph> Graphs => _graphs.NullToEmpty();

        /// <summary>
        /// Rejects null and rejects a second registration of the same factory object. The list
        /// order decides which factory wins when qualities tie.
        /// </summary>
        public void RegisterAdaptorGraphFactory(IAdaptorGraphFactory factory)
        {
            if (factory == null) throw new ArgumentNullException(nameof(factory));
            if (_adaptorGraphFactories.Contains(factory)) throw new ArgumentException("Factory is already registered.");

            _adaptorGraphFactories.Add(factory);
        }

        /// <summary>
        /// Three checks run before adding: the factory ID must be new, the factory must not list a
        /// type twice, and none of its types may belong to a registered factory. For example, types
        /// A, B, A fail on A, and B, C fail on B when B is already registered.
        /// </summary>
        public void RegisterGraphNodeFactory(INodeFactory factory)
        {
            if (factory == null) throw new ArgumentNullException(nameof(factory));
            if (nodeFactories.ContainsKey(factory.ID)) throw new ArgumentException("Factory is already registered.");

            // QualityCheck of Factory
            var doubleTypes =
                factory.AvailableNodes.GroupBy(c => c.Type)
                    .Select(c => new { Type = c.Key, Count = c.Count() })
                    .Where(c => c.Count > 1)
                    .OrderByDescending(c => c.Count)
                    .ToList();
            if (doubleTypes.NotEmpty())
                throw new ArgumentException("Factory returns double Types: " +
                                            doubleTypes.Select(c => c.Type).Implode(","));

            // Collects the types of every registered factory, so the new factory's types can be
            // checked against them below.
            IEnumerable<string> currentTypes = nodeFactories.Values.SelectMany(c => c.AvailableNodes).Select(c => c.Type);
            List<string> intersect =
                currentTypes.Intersect(factory.AvailableNodes.Select(c => c.Type))
                    .ToList();
            if (intersect.NotEmpty())
                throw new ArgumentException("Factory returns already registered Types: " + intersect.Implode(","));

            nodeFactories[factory.ID] = factory;
        }

        /// <summary>
        /// Gives the graph a fresh GUID and the next free "New connection" name. Adding it to
        /// _graphs fires ItemAdded, which runs Graphs_ItemAdded.
        /// </summary>
        public IGraph CreateAdapterGraph()
        {
            if (_graphs == null) throw new InvalidOperationException();
            Graph g = new Graph(Guid.NewGuid().ToString());
            g.Name = Graphs.Select(c => c.Name).NextName("New connection");
            _graphs.Add(g);
            return g;
        }

        /// <summary>
        /// Undoes what Graphs_ItemAdded attached, drops the timing buffer, detaches the graph from
        /// its bank and disposes it before listeners hear of the removal.
        /// </summary>
        private void Graphs_ItemRemoved(IGraph g)
        {
            g.ProcessRequested -= Graph_ProcessRequested;
            g.ProcessDone -= Graph_ProcessDone;
            AverageRoundBuffer b;
            _avgGraphProcessTime.TryRemove(g.ID, out b);
            g.ParentBank?.RemoveGraph(g);
            g.Dispose();
            GraphRemoved?.Invoke(this, new GraphEventArgs(g));
        }

        private void Graphs_ItemAdded(IGraph g)
        {
            // Each handler is removed before it is added, so adding the same graph object twice
            // still leaves one handler of each kind.
            g.ProcessRequested -= Graph_ProcessRequested;
            g.ProcessRequested += Graph_ProcessRequested;
            g.ProcessDone -= Graph_ProcessDone;
            g.ProcessDone += Graph_ProcessDone;

            // Only graphs reporting ActiveForProcess are queued when added. The project-load path
            // queues all graphs separately.
            if (g.ActiveForProcess) QueueGraphForProcess(g.ID);

            GraphAdded?.Invoke(this, new GraphEventArgs(g));
        }

        /// <summary>
        /// Tries each ID first as a registered source or sink, and otherwise as an element of the
        /// input class provider that claims it. A source with a sink, a source with a sink element,
        /// and a source element with a sink each use their own overload. When none of these match,
        /// both IDs must name elements.
        /// </summary>
        public IGraph CreateAdapterGraph(string sourceOrElementId, string sinkOrElementId, bool addFeedback = true)
        {
            IInputSource src = GetSource(sourceOrElementId);
            IInputSink snk = GetSink(sinkOrElementId);

            if (src != null && snk != null)
                return CreateAdapterGraph(src, snk, addFeedback);

            // OutputNodeTypes
            IInputElement snkE = null;
            IInputElement srcE = null;
            IKernelInputClassProvider snkClassProvider = null;
            IKernelInputClassProvider srcClassProvider = null;

            // The sink element is looked up before the source side, because a registered source
            // with a sink element can return right here.
            if (snk == null)
            {
                snkClassProvider =
                    (IKernelInputClassProvider)RegisteredInputClassProviders.FirstOrDefault(
                        c => c.IsInputElementFrom(sinkOrElementId));
                snkE = snkClassProvider?.FlatSinkElements.FirstOrDefault(c => c.ID == sinkOrElementId);
                if (snkE != null && src != null)
                    return CreateAdapterGraph(src, snkE, snkClassProvider, addFeedback);
            }
            if (src == null)
            {
                srcClassProvider =
                    (IKernelInputClassProvider)RegisteredInputClassProviders.FirstOrDefault(
                        c => c.IsInputElementFrom(sourceOrElementId));
                srcE = srcClassProvider?.FlatSourceElements.FirstOrDefault(c => c.ID == sourceOrElementId);
                if (srcE != null && snk != null)
                    return CreateAdapterGraph(srcE, snk, srcClassProvider, addFeedback);
            }

            // Only the element-to-element path is left, and it needs both elements. The sink side
            // is checked first, and each missing one raises InvalidOperationException.
            if (snkE == null) throw new InvalidOperationException("No Sink or Element with ID found.");
            if (srcE == null) throw new InvalidOperationException("No Source or Element with ID found.");
            return CreateAdapterGraph(srcE, snkE, srcClassProvider, snkClassProvider, addFeedback);
        }

        /// <summary>
        /// The graph is kept inactive while it is built and set active again at the end. Factories
        /// with a negative quality are skipped, and the highest quality wins. Qualities of -1, 5
        /// and 5 pick the second factory, because the sort keeps the registration order on ties.
        /// With no match, the graph holds only the endpoint nodes.
        /// </summary>
        private IGraph CreateAdapterGraph(IInputSource source, IInputElement sink,
            IKernelInputClassProvider sinkprovider, bool addFeedback)
        {
            IGraph graph = CreateAdapterGraph();
            graph.Active = false;

            // Create three basic nodes:
            GraphNodePortID input = CreateInputNode(graph.ID, source);

            // The sink provider builds the node for its element and names the input port that the
            // adaptor factory must feed.
            IGraphNode onode = sinkprovider.CreateAndAddGraphNode(graph, sink);
            string inputName = sinkprovider.GetInputPortName(onode, sink);
            IGraphNodeInputPort ioport = onode.I(inputName, false);

            // Do the specialized Work
            var use =
                _adaptorGraphFactories
                    .Select(c => new { Fac = c,
                        Context = c.GetGraphQuality(source, sink, addFeedback, null, null, sinkprovider, onode) })
                    .Where(c => c.Context.Quality >= 0)
                    .OrderByDescending(c => c.Context.Quality)
                    .FirstOrDefault();
            if (use != null)
                use.Fac.FillGraph(use.Context, graph, input, ioport.ID, addFeedback);

            graph.Active = true;
            return graph;
        }

        /// <summary>
        /// Mirror of the previous overload. A registered sink becomes an OutputNode, and the source
        /// element becomes a provider node whose named output port is handed to the factory.
        /// </summary>
        private IGraph CreateAdapterGraph(IInputElement source, IInputSink sink,
            IKernelInputClassProvider sourceprovider, bool addFeedback)
        {
            IGraph graph = CreateAdapterGraph();
            graph.Active = false;

            // Create three basic nodes:
            GraphNodePortID output = CreateOutputNode(graph.ID, sink);

            IGraphNode inode = sourceprovider.CreateAndAddGraphNode(graph, source);
            string outputName = sourceprovider.GetOutputPortName(inode, source);
            IGraphNodeOutputPort ioport = inode.O(outputName, false);

            // Do the specialized Work
            var use =
                _adaptorGraphFactories
                    .Select(c => new { Fac = c,
                        Context = c.GetGraphQuality(source, sink, addFeedback, sourceprovider, inode, null, null) })
                    .Where(c => c.Context.Quality >= 0)
                    .OrderByDescending(c => c.Context.Quality)
                    .FirstOrDefault();
            if (use != null)
                use.Fac.FillGraph(use.Context, graph, ioport.ID, output, addFeedback);

            graph.Active = true;
            return graph;
        }

        /// <summary>
        /// Both endpoints are provider elements, so no InputNode or OutputNode is created. Each
        /// provider builds its own node and names its port.
        /// </summary>
        private IGraph CreateAdapterGraph(IInputElement source, IInputElement sink,
            IKernelInputClassProvider sourceprovider, IKernelInputClassProvider sinkprovider, bool addFeedback)
        {
            IGraph graph = CreateAdapterGraph();
            graph.Active = false;

            // Create three basic nodes:
            IGraphNode onode = sinkprovider.CreateAndAddGraphNode(graph, sink);
            string inputName = sinkprovider.GetInputPortName(onode, sink);
            IGraphNodeInputPort snkioPort = onode.I(inputName, false);

            IGraphNode inode = sourceprovider.CreateAndAddGraphNode(graph, source);
            string outputName = sourceprovider.GetOutputPortName(inode, source);
            IGraphNodeOutputPort srcioPort = inode.O(outputName, false);

            // Do the specialized Work
            var use =
                _adaptorGraphFactories
                    .Select(c => new { Fac = c,
                        Context = c.GetGraphQuality(source, sink, addFeedback, sourceprovider, inode, sinkprovider, onode) })
                    .Where(c => c.Context.Quality >= 0)
                    .OrderByDescending(c => c.Context.Quality)
                    .FirstOrDefault();
            if (use != null)
                use.Fac.FillGraph(use.Context, graph, srcioPort.ID, snkioPort.ID, addFeedback);

            graph.Active = true;
            return graph;
        }

        /// <summary>
        /// Both endpoints are registered objects, so both get placeholder nodes. The factories
        /// receive no providers or provider nodes here.
        /// </summary>
        private IGraph CreateAdapterGraph(IInputSource source, IInputSink sink, bool addFeedback)
        {
            IGraph graph = CreateAdapterGraph();
            graph.Active = false;

            // Create three basic nodes:
            GraphNodePortID input = CreateInputNode(graph.ID, source);
            GraphNodePortID output = CreateOutputNode(graph.ID, sink);

            // Do the specialized Work
            var use =
                _adaptorGraphFactories
                    .Select(c => new { Fac = c,
                        Context = c.GetGraphQuality(source, sink, addFeedback) })
                    .Where(c => c.Context.Quality >= 0)
                    .OrderByDescending(c => c.Context.Quality)
                    .FirstOrDefault();
            if (use != null) use.Fac.FillGraph(use.Context, graph, input, output, addFeedback);

            graph.Active = true;
            return graph;
        }

        /// <summary>
        /// Returns true whenever the graph was found, even if the resource refused the removal,
        /// which is only logged as a warning. RemoveBank counts these results.
        /// </summary>
        public bool RemoveAdapterGraph(string id)
        {
            if (string.IsNullOrEmpty(id)) throw new ArgumentNullException(nameof(id));

            IGraph g = GetGraph(id);
            if (g != null)
            {

                // Removing from _graphs fires ItemRemoved, which disposes the graph and detaches
                // it from its bank in Graphs_ItemRemoved.
                bool? deleted = _graphs.Remove(g);
                if (deleted == true)
                    log.Debug("Graph {0} deleted.", g.Name);
                else
                    log.Warn("Unable to delete Graph {0}", g.Name);
                return true;
            }
            return false;
        }

        /// <summary>
        /// A linear search by ID. It returns null before initialize and for unknown IDs, but throws
        /// for a null ID.
        /// </summary>
        public IGraph GetGraph(string id)
        {
            if (id == null) throw new ArgumentNullException(nameof(id));
            if (_graphs == null) return null;
            IGraph graph = _graphs.FirstOrDefault(g => Equals(g.ID, id));
            return graph;
        }

        /// <summary>
        /// Lets the node operations below fail with a clear exception instead of a null reference.
        /// </summary>
        private IGraph GetGraphOrThrow(string id)
        {
            if (id == null) throw new ArgumentNullException(nameof(id));
            IGraph g = GetGraph(id);
            if (g == null) throw new InvalidOperationException("Graph could not be found.");
            return g;
        }

        /// <summary>
        /// The graph allocates the node ID, and the factory that owns the type builds the node
        /// before it is added.
        /// </summary>
        public GraphNodeID CreateAndAddNode(string graphId, string nodeType)
        {
            IGraph g = GetGraphOrThrow(graphId);
            GraphNodeID id = g.CreateNode();

            IGraphNode node = CreateNode(id, nodeType);
            g.AddNode(node, false);

            return id;
        }

        /// <summary>
        /// Takes the first factory that lists the type, which is unique thanks to the registration
        /// checks. Factory exceptions are logged and wrapped in InvalidOperationException, and a
        /// null node is rejected too.
        /// </summary>
        public IGraphNode CreateNode(GraphNodeID id, string nodeType)
        {
            INodeFactory factory =
                nodeFactories.Values.FirstOrDefault(
                    c => c.AvailableNodes.Any(n => n.Type == nodeType));
            if (factory == null) throw new InvalidOperationException("Node type could not be found:" + nodeType);
            IGraphNode node = null;
            try
            {
                node = factory.createNewInstance(id, nodeType);
            }
            catch (Exception e)
            {
                log.Error(string.Empty, e);
                throw new InvalidOperationException("Failed to create node!", e);
            }

            if (node == null) throw new InvalidOperationException("Factory returned null Node for type:" + nodeType);

            return node;
        }

        /// <summary>
        /// This and the node accessors below resolve the graph from the node ID and then the node
        /// itself, throwing if either is missing, before they delegate.
        /// </summary>
        public IEnumerable<NodeIO> GetNodeInputs(GraphNodeID node)
        {
            IGraph g = GetGraphOrThrow(node.GraphID);
            IGraphNode n = g.GetNodeOrThrow(node);
            return n.Inputs.Select(j => new NodeIO(j.ID, j.Name));
        }

        public IEnumerable<NodeIO> GetNodeOutputs(GraphNodeID node)
        {
            IGraph g = GetGraphOrThrow(node.GraphID);
            IGraphNode n = g.GetNodeOrThrow(node);
            return n.Outputs.Select(j => new NodeIO(j.ID, j.Name));
        }

        public IEnumerable<GraphNodeParameter> GetNodeParameters(GraphNodeID node)
        {
            IGraph g = GetGraphOrThrow(node.GraphID);
            IGraphNode n = g.GetNodeOrThrow(node);
            return n.Parameters;
        }

        public object GetNodeParameter(GraphNodeID node, GraphNodeParameter parameter)
        {
            IGraph g = GetGraphOrThrow(node.GraphID);
            IGraphNode n = g.GetNodeOrThrow(node);
            return n.getParameter(parameter);
        }

        /// <summary>
        /// Returns the node's own answer. The manager adds no checks or messages around parameter
        /// changes.
        /// </summary>
        public bool SetNodeParameter(GraphNodeID node, GraphNodeParameter parameter, object value)
        {
            IGraph g = GetGraphOrThrow(node.GraphID);
            IGraphNode n = g.GetNodeOrThrow(node);
            return n.setParameter(parameter, value);
        }

        public bool TestNodeParameter(GraphNodeID node, GraphNodeParameter parameter, object value)
        {
            IGraph g = GetGraphOrThrow(node.GraphID);
            IGraphNode n = g.GetNodeOrThrow(node);
            return n.testParameter(parameter, value);
        }

        /// <summary>
        /// A registered source gets an InputNode. Otherwise the ID must be an element of an input
        /// class provider, whose node's named output port is returned.
        /// </summary>
        public GraphNodePortID CreateInputNode(string graphId, string sourceOrElementId)
        {
            IInputSource src = GetSource(sourceOrElementId);
            if (src != null) return CreateInputNode(graphId, src);
            IKernelInputClassProvider provider =
                (IKernelInputClassProvider)RegisteredInputClassProviders.FirstOrDefault(
                    c => c.IsInputElementFrom(sourceOrElementId));
            IInputElement e = provider?.FlatSourceElements.FirstOrDefault(c => c.ID == sourceOrElementId);
            if (e == null) throw new ArgumentException("Nothing found for ID " + sourceOrElementId);
            IGraph g = GetGraphOrThrow(graphId);
            IGraphNode n = provider.CreateAndAddGraphNode(g, e);
            string outputName = provider.GetOutputPortName(n, e);

            IGraphNodeOutputPort i = n.O(outputName, false);
            return i.ID;
        }

        /// <summary>
        /// A graph keeps at most one InputNode per source object. A repeat call returns the
        /// existing node's single output port.
        /// </summary>
        public GraphNodePortID CreateInputNode(string graphId, IInputSource source)
        {
            if (source == null) throw new ArgumentNullException(nameof(source));
            IGraph g = GetGraphOrThrow(graphId);

            // check if node already exists
            InputNode existing = g.Nodes.OfType<InputNode>()
                .FirstOrDefault(c => c.Source == source);
            if (existing != null) return existing.Outputs.Single().ID;

            InputNode n = (InputNode)ioFac.createNewInstance(g.CreateNode(), InputOutputNodeFactory.INPUT_TYPE);
            g.AddNode(n, false);
            GraphNodeOutputPort outputPort = (GraphNodeOutputPort)n.Outputs.Single();
            // This subscription queues the graph whenever the source value arrives at the port.
            // Without it, new input would not trigger processing.
            outputPort.ValueChanged += InputPortValueChanged;
            n.Source = source;
            return outputPort.ID;
        }

        public GraphNodePortID CreateOutputNode(string graphId, string sinkOrElementId)
        {
            IInputSink snk = GetSink(sinkOrElementId);
            if (snk != null) return CreateOutputNode(graphId, snk);
            IKernelInputClassProvider provider =
                (IKernelInputClassProvider)RegisteredInputClassProviders.FirstOrDefault(
                    c => c.IsInputElementFrom(sinkOrElementId));
            IInputElement e = provider?.FlatSinkElements.FirstOrDefault(c => c.ID == sinkOrElementId);
            if (e == null) throw new ArgumentException("Nothing found for ID " + sinkOrElementId);
            IGraph g = GetGraphOrThrow(graphId);
            IGraphNode n = provider.CreateAndAddGraphNode(g, e);
            string inputName = provider.GetInputPortName(n, e);

            IGraphNodeInputPort i = n.I(inputName, false);
            return i.ID;
        }

        /// <summary>
        /// Reuses an existing OutputNode for the same sink. The first input port is the value port;
        /// SaveItem also stores it as PortID.
        /// </summary>
        public GraphNodePortID CreateOutputNode(string graphId, IInputSink sink)
        {
            if (sink == null) throw new ArgumentNullException(nameof(sink));
            IGraph g = GetGraphOrThrow(graphId);

            // check if node already exists
            OutputNode existing = g.Nodes.OfType<OutputNode>()
                .FirstOrDefault(c => c.Sink == sink);
            if (existing != null) return existing.Inputs.First().ID;

            OutputNode n = (OutputNode)ioFac.createNewInstance(g.CreateNode(), InputOutputNodeFactory.OUTPUT_TYPE);
            g.AddNode(n, false);
            n.Sink = sink;
            return n.Inputs.First().ID;
        }

        /// <summary>
        /// A source that is registered now is removed by reference. Otherwise the match uses
        /// LastSourceID, so a node whose source has gone away can still be removed.
        /// </summary>
        public bool RemoveInputNode(string graphId, string sourceId)
        {
            IInputSource src = GetSource(sourceId);
            if (src != null) return RemoveInputNode(graphId, src);

            IGraph g = GetGraphOrThrow(graphId);
            InputNode existing =
                g.Nodes.OfType<InputNode>()
                    .FirstOrDefault(c => Equals(c.LastSourceID, sourceId));
            if (existing == null) return false;
            return g.RemoveNode(existing, true);
        }

        public bool RemoveInputNode(string graphId, IInputSource source)
        {
            if (source == null) throw new ArgumentNullException(nameof(source));
            IGraph g = GetGraphOrThrow(graphId);
            InputNode existing = g.Nodes.OfType<InputNode>().FirstOrDefault(c => source == c.Source);
            if (existing == null) return false;
            return g.RemoveNode(existing, true);
        }

        /// <summary>
        /// Same lookup order as RemoveInputNode, using LastSinkID as the fallback for sinks that
        /// are no longer registered.
        /// </summary>
        public bool RemoveOutputNode(string graphId, string sinkId)
        {
            IInputSink snk = GetSink(sinkId);
            if (snk != null) return RemoveOutputNode(graphId, snk);

            IGraph g = GetGraphOrThrow(graphId);
            OutputNode existing =
                g.Nodes.OfType<OutputNode>()
                    .FirstOrDefault(c => Equals(c.LastSinkID, sinkId));
            if (existing == null) return false;
            return g.RemoveNode(existing, true);
        }

        public bool RemoveOutputNode(string graphId, IInputSink sink)
        {
            if (sink == null) throw new ArgumentNullException(nameof(sink));
            IGraph g = GetGraphOrThrow(graphId);
            OutputNode existing = g.Nodes.OfType<OutputNode>().FirstOrDefault(c => sink == c.Sink);
            if (existing == null) return false;
            return g.RemoveNode(existing, true);
        }

        /// <summary>
        /// The graph comes from the source port's node. Any failure, such as an unknown graph or an
        /// edge the graph refuses, is logged at debug level and returns false.
        /// </summary>
        public bool LinkNodes(GraphNodePortID @from, GraphNodePortID to)
        {
            try
            {
                IGraph g = GetGraphOrThrow(@from.NodeID.GraphID);
                GraphEdge edge = new GraphEdge { Source = @from, Target = to };
                g.AddEdge(edge);
                return true;
            }
            catch (Exception e)
            {
                log.Debug("Failed to link nodes: ", e);
                return false;
            }
        }

        /// <summary>
        /// Builds an edge value equal to the one to drop and lets the graph remove it. Failures
        /// become false, as in LinkNodes.
        /// </summary>
        public bool UnLinkNodes(GraphNodePortID @from, GraphNodePortID to)
        {
            try
            {
                IGraph g = GetGraphOrThrow(@from.NodeID.GraphID);
                GraphEdge edge = new GraphEdge { Source = @from, Target = to };
                g.RemoveEdge(edge);
                return true;
            }
            catch (Exception e)
            {
                log.Debug("Failed to unlink nodes: ", e);
                return false;
            }
        }

        /// <summary>
        /// New input values always queue the graph at level 0.
        /// </summary>
        private void InputPortValueChanged(GraphNodePortID portId, object obj)
        {
            QueueGraphForProcess(portId.NodeID.GraphID);
        }

        /// <summary>
        /// Uses the requesting node's level, or 0 when no requester is given.
        /// </summary>
        private void Graph_ProcessRequested(object sender, ProcessRequestEventArgs e)
        {
            IGraph graph = sender as IGraph;
            if (graph != null) QueueGraphForProcess(graph.ID, e.Requester?.Level ?? 0);
        }

        /// <summary>
        /// Nothing is formatted unless someone subscribes. The task runs outside the worker's graph
        /// lock, and its exceptions are ignored.
        /// </summary>
        private void Graph_ProcessDone(object sender, ProcessDoneEventArgs args)
        {
            IGraph graph = sender as IGraph;
            if (graph != null && GraphProcessed != null)
            {
#pragma warning disable 4014
                Task.Run(() =>
#pragma warning restore 4014
                {
                    GraphProcessedMessage m = new GraphProcessedMessage(graph.ID, args.SetValues.ToDictionary(c => c.Key, c => FormatValueForGraphPreview(c.Value)));
                    GraphProcessed?.Invoke(m);
                }).IgnoreExceptions();
            }
        }

        private void QueueGraphForProcess(string graphId, int level = 0)
        {
            QueueGraphForProcess(new KeyValuePair<string, int>(graphId, level));
        }

        /// <summary>
        /// Requests made while blocked are lost, not deferred. loadProject makes up for this by
        /// queuing every graph at the end. Pulse wakes a single waiting worker, which is enough for
        /// one new entry.
        /// </summary>
        private void QueueGraphForProcess(KeyValuePair<string, int> kvp)
        {
            if (GraphProcessBlocked) return;
            
            lock (graphsToProcess)
            {
                graphsToProcess.TryAdd(kvp);
                Monitor.Pulse(graphsToProcess);
            }
        }

        /// <summary>
        /// Worker loop that runs until the manager stops being initialized. It waits for entries,
        /// takes one at a time and processes each graph under that graph's monitor.
        /// </summary>
        private bool ProcessGraphs(RunContext ctx)
        {
            // The loop waits on a monitor, so it cannot run in a context that forbids blocking.
            if (!ctx.BlockAllowed) throw new InvalidOperationException("Blocking required!");
            try
            {
                Interlocked.Increment(ref _graphProcessThreadsRunning);
                Stopwatch sw = new Stopwatch();
                while (IsInitialized)
                {
                    KeyValuePair<string, int> id;
                    lock (graphsToProcess)
                    {
                        while (graphsToProcess.Count == 0 && IsInitialized) Monitor.Wait(graphsToProcess);
                        if (!IsInitialized) break;
                        bool found = graphsToProcess.TryTake(out id);
                        // continue releases the lock and starts the outer loop again, which waits
                        // once more if the queue is empty.
                        if (!found) continue;
                    }

                    // A graph removed after it was queued is skipped without notice.
                    IGraph gr = GetGraph(id.Key);
                    if (gr == null)
                    {
                        continue;
                    }
                    if (gr.IsDisposed)
                    {
                        log.Warn("Robust Code is removing Disposed Graph: {0}", gr.Name);
                        RemoveAdapterGraph(id.Key);
                        continue;
                    }
                    // At most one worker processes a graph at a time. Waiting 5 ms for its monitor
                    // and then requeuing with the same level keeps a busy graph from holding this
                    // worker up.
                    if (Monitor.TryEnter(gr, 5))
                    {
                        try
                        {
                            try
                            {
                                sw.Restart();
                                gr.Process(id.Value);
                                sw.Stop();
                                long t = sw.ElapsedMilliseconds;
                                // Runs of 10 ms or less are not logged. Runs of 11 to 20 ms log at
                                // debug, 21 to 40 ms at info, and more than 40 ms as a warning; 25
                                // ms, for example, logs at info.
                                if (t > 10)
                                {
                                    if (t > 40) log.Warn("Processing of Graph {0} took {1}ms", gr.Name, t);
                                    else if (t > 20) log.Info("Processing of Graph {0} took {1}ms", gr.Name, t);
                                    else log.Debug("Processing of Graph {0} took {1}ms", gr.Name, t);
                                }
                                // Because of the graph monitor, no two workers hit the same key
                                // here at once. The buffer of 100 samples is created on the
                                // graph's first timed run.
                                AverageRoundBuffer avg;
                                if (!_avgGraphProcessTime.TryGetValue(gr.ID, out avg))
                                    avg = _avgGraphProcessTime[gr.ID] = new AverageRoundBuffer(100);
                                avg.CurrentValue = t;

                            }
                            catch (Exception ex)
                            {
                                // A failing graph is logged and the worker goes on, so one bad
                                // graph does not stop processing for the others.
                                log.Warn("Graph {0} created Exception in Process: {1}", ex, gr.Name, ex.Message);
                            }
                        }
                        finally
                        {
                            Monitor.Exit(gr);
                        }
                    }
                    else
                    {
                        QueueGraphForProcess(id);
                    }
                }
                return false;
            }
            finally
            {
                // Decrementing in finally keeps GraphProcessWorking correct, even when the loop
                // ends with an exception.
                Interlocked.Decrement(ref _graphProcessThreadsRunning);
            }
        }

        #endregion

        #region Banks

        /// <summary>
        /// Unsubscribes from Activated so a removed bank no longer queues graphs, then raises the
        /// message and the event.
        /// </summary>
        private void OnBankRemoved(object sender, ProjectResourceEventArgs<IBank> args)
        {
            IBank b = args.Item;
            b.Activated -= Bank_Activated;
            OnBankChanged(new BankChangedMessage(b.ID, EChangeType.REMOVE));
            BankRemoved?.Invoke(this, new BankEventArgs(b));
        }

        /// <summary>
        /// Subscribes to Activated, so activating the bank queues its active graphs.
        /// </summary>
        private void OnBankAdded(object sender, ProjectResourceEventArgs<IBank> args)
        {
            IBank b = args.Item;
            b.Activated += Bank_Activated;
            OnBankChanged(new BankChangedMessage(b.ID, EChangeType.ADD));
            BankAdded?.Invoke(this, new BankEventArgs(b));
        }

        /// <summary>
        /// Queues every active graph of the activated bank at level 0. The local list shadows the
        /// queue field, which is reached only through QueueGraphForProcess.
        /// </summary>
        private void Bank_Activated(object sender, EventArgs e)
        {
            IBank b = sender as IBank;
            List<string> graphsToProcess = (sender as IBank)?.Graphs.Where(c => c.Active).Select(c => c.ID).ToList();
            graphsToProcess?.ForEach(c => QueueGraphForProcess(c));
        }

        /// <summary>
        /// Searches under the _banks lock, and returns null before initialize or for an unknown ID.
        /// </summary>
        public IBank GetBank(string bankId)
        {
            if (bankId == null) throw new ArgumentNullException(nameof(bankId));
            if (_banks == null) return null;
            lock (_banks)
            {
                IBank b = _banks.FirstOrDefault(c => Equals(c.ID, bankId));
                return b;
            }
        }

        /// <summary>
        /// Bank numbers in use, leaving out the given bank IDs. With banks numbered 1, 2 and 3 and
        /// the second one excluded, the result is {1, 3}.
        /// </summary>
        public HashSet<uint> UsedBankNumbers(params string[] excludedBanks)
        {
            return GetBanksExcluded(excludedBanks).Select(c => c.Number).ToHashSet();
        }

        /// <summary>
        /// A single exclusion is compared directly, while several go through Contains. The result
        /// is always a fresh list.
        /// </summary>
        private IEnumerable<IGUIBank> GetBanksExcluded(params string[] excludedBanks)
        {
            IEnumerable<IGUIBank> banksWOexclusion = RegisteredBanks.AsEnumerable();
            if (excludedBanks != null && excludedBanks.Length > 0)
            {
                if (excludedBanks.Length == 1)
                    banksWOexclusion = banksWOexclusion.Where(c => !c.ID.Equals(excludedBanks[0]));
                else
                    banksWOexclusion = banksWOexclusion.Where(c => !excludedBanks.Contains(c.ID));
            }
            List<IGUIBank> queriedBanks = banksWOexclusion.ToList();
            return queriedBanks;
        }


        /// <summary>
        /// A read-only snapshot taken under the lock, so callers can enumerate while banks change.
        /// </summary>
        public override IEnumerable<IGUIBank> RegisteredBanks
        {
            get
            {
                if (_banks == null) return Enumerable.Empty<IGUIBank>();
                lock (_banks)
                {
                    return _banks.Cast<IGUIBank>().ToList().AsReadOnly();
                }
            }
        }

        /// <summary>
        /// Picks the lowest free number from 1 up: used numbers {1, 2, 4} give 3. RegisteredBanks
        /// and UsedBankNumbers lock _banks again, which is allowed because monitors are reentrant.
        /// </summary>
        public IBank CreateNewBank()
        {
            if (_banks == null) throw new InvalidOperationException();
            lock (_banks)
            {
                DefaultBank b = new DefaultBank(Guid.NewGuid().ToString());
                b.Name = RegisteredBanks.Select(c => c.Name).NextName("New Bank");

                var usedNumbers = UsedBankNumbers();
                uint freeNumber = 1;
                while (usedNumbers.Contains(freeNumber)) freeNumber++;
                b.Number = freeNumber;
                _banks.Add(b);
                return b;
            }
        }

        /// <summary>
        /// The bank's graph IDs are captured before removal. Its graphs are deleted only when the
        /// resource confirms the removal, and a null result counts as not removed.
        /// </summary>
        public bool RemoveBank(IBank bank)
        {
            if (bank == null) throw new ArgumentNullException(nameof(bank));
            if (_banks == null) throw new InvalidOperationException();
            lock (_banks)
            {
                List<string> graphsToRemove = bank.Graphs.Select(c => c.ID).ToList();
                bool? deleted = _banks.Remove(bank);
                if (deleted == true)
                {
                    // Counts the graphs RemoveAdapterGraph found. A lower count than expected
                    // means some IDs no longer named a graph.
                    int removedGraphs = graphsToRemove.Select(RemoveAdapterGraph).Count(c => c);
                    if (removedGraphs == graphsToRemove.Count)
                        log.Info("Bank {0} removed. {1} connection sets deleted.", bank.Name, removedGraphs);
                    else
                        log.Warn("Bank {0} removed. {1} of {2} connection sets deleted.", bank.Name, removedGraphs,
                            graphsToRemove.Count);
                }
                return deleted ?? false;
            }
        }

        #endregion

        string IMessageProducer.ProducerID => "KernelInputManager";

        #region ProxyManagement

        /// <summary>
        /// Proxies are shared between sessions. The first registration creates and registers the
        /// proxy, and later ones add their session and get the same object back. For example,
        /// sessions A and B registering one ID share a proxy, which stays until both unregister.
        /// </summary>
        public IInputSourceProxy RegisterSourceProxy(string id, string displayName, ParameterCategory category,
            string sessionName)
        {
            IInputSource existingSource = RegisteredSources.FirstOrDefault(c => c.ID == id);
            // non-unique ID in case of different types
            InputSourceProxy proxy = existingSource as InputSourceProxy;
            // An ID held by a real source cannot be taken over by a proxy.
            if (existingSource != null && proxy == null)
                throw new AlreadyRegisteredException("InputSource with ID already registered.");
            if (proxy != null)
            {
                // ID in use from the same proxy?
                if (!proxy.AddUsingSession(sessionName))
                    log.Debug("Session {0} is registering a Proxy {1}/{2} again... Maybe disconnect.", sessionName, id,
                        displayName);
                return proxy;
            }
            // else create a new
            InputSourceProxy source = new InputSourceProxy(id, displayName, category);
            // Registration raises InputSourceChanged ADD before the session is recorded on the
            // proxy.
            RegisterSource(source);
            source.AddUsingSession(sessionName);

            return source;
        }

        /// <summary>
        /// Removes one session's claim. The proxy is unregistered, and so disposed, only when no
        /// session uses it any more.
        /// </summary>
        public void UnRegisterSourceProxy(string id, string sessionName)
        {
            InputSourceProxy proxy = RegisteredSources.FirstOrDefault(c => c.ID == id) as InputSourceProxy;
            if (proxy == null) return; // nothing to do here

            proxy.RemoveUsingSession(sessionName);
            if (proxy.UsingSessions.Empty()) UnregisterSource(proxy);
        }

        /// <summary>
        /// Same session sharing as RegisterSourceProxy, applied to sinks. A new sink proxy also
        /// forwards its values.
        /// </summary>
        public IInputSinkProxy RegisterSinkProxy(string id, string displayName, ParameterCategory category,
            string sessionName)
        {
            IInputSink existingSink = RegisteredSinks.FirstOrDefault(
                c => c.ID == id);
            // non-unique ID in case of different types
            InputSinkProxy proxy = existingSink as InputSinkProxy;
            if (existingSink != null && proxy == null)
                throw new AlreadyRegisteredException("InputSource with ID already registered.");
            if (proxy != null)
            {
                // ID in use from the same proxy?
                if (!proxy.AddUsingSession(sessionName))
                    log.Debug("Session {0} is registering a Proxy {1}/{2} again... Maybe disconnect.", sessionName, id,
                        displayName);
                return proxy;
            }
            // else create a new
            InputSinkProxy sink = new InputSinkProxy(id, displayName, category);
            // Each value written to the proxy is sent out as an InputSinkChanged message, together
            // with the sessions using the proxy at that moment.
            sink.ValueChanged += (sender, args) =>
            {
                // Forward Value from Proxy to other Managers
                IInputSinkProxy p = sender as IInputSinkProxy;
                if (p != null)
                {
                    OnSinkChanged(new InputSinkChangedMessage(p.ID, args.Value, p.UsingSessions.ToArray()));
                }
            };
            RegisterSink(sink);
            sink.AddUsingSession(sessionName);

            return sink;
        }

        /// <summary>
        /// As UnRegisterSourceProxy: the sink is unregistered only when its last session leaves.
        /// </summary>
        public void UnRegisterSinkProxy(string id, string sessionName)
        {
            InputSinkProxy proxy = RegisteredSinks.FirstOrDefault(c => c.ID == id) as InputSinkProxy;
            if (proxy == null) return; // nothing to do here

            proxy.RemoveUsingSession(sessionName);
            if (proxy.UsingSessions.Empty()) UnregisterSink(proxy);
        }
        #endregion

        #region ProjectManagement
        /**
         *  Banks
         */

        ManagedTreeItem IProjectResourceUser<IBank>.SaveItem(IBank item, LumosIOContext context)
        {
            // Graph IDs go into numbered keys Graph_0 to Graph_(n-1) with no gaps. LoadItem relies
            // on this, because it reads until the first missing index.
            ManagedTreeItem bItem = new ManagedTreeItem("Bank");
            bItem.setValue("ID", item.ID);
            bItem.setValue("Active", item.Active);
            bItem.setValue("Name", item.Name);
            bItem.setValue("Number", item.Number);
            int i = 0;
            foreach (IGraph g in item.Graphs)
            {
                bItem.setValue("Graph_" + i, g.ID);
                i++;
            }
            return bItem;
        }

        /// <summary>
        /// Requires an ID. A missing number gets the lowest free one, and Active defaults to true.
        /// Graph IDs that do not resolve are skipped, so graphs must already be loaded for a bank
        /// to keep them.
        /// </summary>
        IBank IProjectResourceUser<IBank>.LoadItem(ManagedTreeItem item, LumosIOContext context)
        {
            if (!item.hasValue<string>("ID"))
                throw ItemLoadException.UnableToLoad("ID", "Bank");

            DefaultBank bank = new DefaultBank(item.getValue<string>("ID"));
            if (item.hasValue<string>("Name")) bank.Name = item.getValue<string>("Name");
            if (item.hasValue<uint>("Number")) bank.Number = item.getValue<uint>("Number");
            else
            {
                var usedNumbers = UsedBankNumbers();
                uint freeNumber = 1;
                while (usedNumbers.Contains(freeNumber)) freeNumber++;
                bank.Number = freeNumber;
            }


            bank.Active = item.getValueOrDefault("Active", true);

            // Reading stops at the first gap: Graph_0, Graph_1 and Graph_3 yield only the first
            // two.
            for (int i = 0; item.hasValue<string>("Graph_" + i); i++)
            {
                string graphId = item.getValue<string>("Graph_" + i);
                IGraph graph = GetGraph(graphId);
                if (graph != null)
                {
                    bank.AddGraph(graph);
                }
            }

            return bank;
        }

        /// <summary>
        /// Returns false, so nothing is filled into existing items. The Before and After hooks
        /// below are empty.
        /// </summary>
        bool IProjectResourceUser<IBank>.FillItem(IBank newItem, ManagedTreeItem item, LumosIOContext context)
        {
            return false;
        }

        void IProjectResourceUser<IBank>.BeforeLoad()
        {
        }

        void IProjectResourceUser<IBank>.AfterLoad()
        {
        }

        void IProjectResourceUser<IBank>.BeforeFill()
        {
        }

        void IProjectResourceUser<IBank>.AfterFill()
        {
        }

        void IProjectResourceUser<IBank>.Skip()
        {
        }

        /**
         *  Graphs
         */

        ManagedTreeItem IProjectResourceUser<IGraph>.SaveItem(IGraph item, LumosIOContext context)
        {
            // Stores the ID, the active flag, the name and the edges as Edge_0 onward, then a
            // "Nodes" child. Input and output placeholders, and all other nodes, each have their
            // own item layout.
            ManagedTreeItem gItem = new ManagedTreeItem("Graph");
            gItem.setValue("ID", item.ID);
            gItem.setValue("Active", item.Active);
            gItem.setValue("Name", item.Name);

            int i = 0;
            foreach (GraphEdge edge in item.Edges)
            {
                gItem.setValue("Edge_" + i, edge);
                i++;
            }

            //Nodes
            ManagedTreeItem nodes = new ManagedTreeItem("Nodes");
            gItem.AddChild(nodes);
            foreach (IGraphNode node in item.Nodes)
            {
                // PlaceHolderNode
                InputNode inode = node as InputNode;
                if (inode != null)
                {
                    // Stores LastSourceID rather than the live source, so the link can be restored
                    // on load or later when the source registers.
                    ManagedTreeItem inputNode = new ManagedTreeItem(InputOutputNodeFactory.INPUT_TYPE);
                    inputNode.setValue("ID", inode.ID);
                    inputNode.setValue("PortID", inode.Outputs.Single().ID);
                    inputNode.setValue("SourceID", inode.LastSourceID);
                    if (inode.IsNameSet) inputNode.setValue("Name", inode.Name);
                    nodes.AddChild(inputNode);
                }
                else
                {
                    OutputNode onode = node as OutputNode;
                    if (onode != null)
                    {
                        // Inputs[0] is saved as the value port. An optional input named "Update"
                        // is saved under its own key.
                        ManagedTreeItem outputNode = new ManagedTreeItem(InputOutputNodeFactory.OUTPUT_TYPE);
                        outputNode.setValue("ID", onode.ID);
                        outputNode.setValue("PortID", onode.Inputs[0].ID); // value
                        IGraphNodeInputPort up = onode.Inputs.SingleOrDefault(o => o.Name == "Update");
                        if (up != null) outputNode.setValue("UpdatePortID", up.ID);
                        outputNode.setValue("SinkID", onode.LastSinkID);
                        if (onode.IsNameSet) outputNode.setValue("Name", onode.Name);
                        nodes.AddChild(outputNode);
                    }
                    else
                    {
                        // Normal Node
                        ManagedTreeItem nodeItem = new ManagedTreeItem(node.Type);
                        nodeItem.setValue("ID", node.ID);
                        nodeItem.setValue("Name", node.Name);
                        node.SaveParameters(nodeItem);
                        AbstractNodeFactory.SaveInputAndOutputPortIDsAndNames(node, nodeItem);
                        nodes.AddChild(nodeItem);
                    }
                }
            }
            return gItem;
        }

        /// <summary>
        /// The graph stays inactive while it loads. Nodes load first, then edges, and the saved
        /// active flag, true by default, is applied last. Problems are collected as IO errors on
        /// the context instead of aborting the load.
        /// </summary>
        IGraph IProjectResourceUser<IGraph>.LoadItem(ManagedTreeItem item, LumosIOContext context)
        {
            if (!item.hasValue<string>("ID"))
                throw ItemLoadException.UnableToLoad("ID", "Graph");

            Stopwatch sw = Stopwatch.StartNew();
            Graph g = new Graph(item.getValue<string>("ID"));
            g.Active = false;
            g.Name = item.getValueOrDefault("Name", "Unknown");

            ManagedTreeItem nodes = item.GetChild("Nodes");
            List<IGraphNode> safeAdd = new List<IGraphNode>(32);
            foreach (ManagedTreeItem node in nodes.Children)
            {
                // Create a new Instance
                if (node.Name == InputOutputNodeFactory.INPUT_TYPE)
                {
                    // The source is relinked if it is registered now. Otherwise
                    // OnSourceRegistering attaches it later through LastSourceID.
                    InputNode inode = (InputNode)ioFac.createSavedInstance(node);
                    if (!string.IsNullOrWhiteSpace(inode.LastSourceID))
                        inode.Source = GetSource(inode.LastSourceID);

                    GraphNodeOutputPort port = (GraphNodeOutputPort)inode.Outputs.Single();
                    // Hooks the output port exactly as CreateInputNode does, so new input on a
                    // loaded graph queues it.
                    port.ValueChanged += InputPortValueChanged;
                    safeAdd.Add(inode);
                }
                else if (node.Name == InputOutputNodeFactory.OUTPUT_TYPE)
                {
                    OutputNode onode = (OutputNode)ioFac.createSavedInstance(node);
                    if (!string.IsNullOrWhiteSpace(onode.LastSinkID))
                        onode.Sink = GetSink(onode.LastSinkID);
                    safeAdd.Add(onode);
                }
                else
                {
                    // First find the correct NodeFactory
                    INodeFactory factory =
                        nodeFactories.Values.FirstOrDefault(
                            c => c.AvailableNodes.Any(n => n.Type == node.Name));
                    if (factory == null)
                    {
                        context.PushIOError(new IOError(EErrorType.ERROR,
                            Translatable.@_("No Factory for Node type found: {0}", node.Name), g.Name));
                        continue;
                    }
                    try
                    {
                        IGraphNode newNode = factory.createSavedInstance(node);
                        newNode.LoadParameters(node);
                        safeAdd.Add(newNode);
                    }
                    catch (Exception e)
                    {
                        log.Warn("Unable to add Node to Graph: {0}", e, e.Message);
                        context.PushIOError(new IOError(EErrorType.ERROR,
                            Translatable.@_("Unable to load Node in Graph"), g.Name));
                    }
                }
            }

            // Tries to add all nodes at once. On failure it walks back from the end, adding nodes
            // one by one and removing each from the list. At the first node that fails it logs,
            // drops it and retries the rest in bulk. With five nodes where the third fails, nodes
            // five and four are added, the third is dropped, and the bulk retry takes the first
            // two.
            bool failedOne = false;
            // Fail Save way
            while (safeAdd.Count > 0)
            {
                try
                {
                    g.AddNodes(safeAdd, true);
                    safeAdd.Clear();
                }
                catch (Exception)
                {
                    // Brute force
                    failedOne = true;
                    for (int i = safeAdd.Count - 1; i >= 0; i--)
                    {
                        try
                        {
                            g.AddNode(safeAdd[i], true);
                            safeAdd.RemoveAt(i);
                        }
                        catch (Exception e)
                        {
                            log.Warn("Unable to add Node to Graph: {0}", e, e.Message);
                            safeAdd.RemoveAt(i);
                            break;
                        }
                    }
                }
            }
            if (failedOne)
            {
                context.PushIOError(new IOError(EErrorType.ERROR, Translatable.@_("Unable to load Nodes in Graph"),
                    g.Name));
            }

            long nodeTime = sw.ElapsedMilliseconds;

            // Load Edges
            List<GraphEdge> safeLink = new List<GraphEdge>(32);
            for (int i = 0; item.hasValue<GraphEdge>("Edge_" + i); i++)
            {
                GraphEdge edge = item.getValue<GraphEdge>("Edge_" + i);
                safeLink.Add(edge);
            }

            // Same recovery as for nodes: each pass removes at least one edge, so the loop always
            // ends.
            bool failedTwo = false;
            // Fail Save way
            while (safeLink.Count > 0)
            {
                try
                {
                    g.AddEdges(safeLink);
                    safeLink.Clear();
                }
                catch (Exception)
                {
                    // Brute force
                    failedTwo = true;
                    for (int i = safeLink.Count - 1; i >= 0; i--)
                    {
                        try
                        {
                            g.AddEdge(safeLink[i]);
                            safeLink.RemoveAt(i);
                        }
                        catch (Exception e)
                        {
                            log.Warn("Unable to add Edge to Graph: {0}", e, e.Message);
                            safeLink.RemoveAt(i);
                            break;
                        }
                    }
                }
            }
            if (failedTwo)
            {
                context.PushIOError(new IOError(EErrorType.ERROR, Translatable.@_("Unable to load Links in Graph"),
                    g.Name));
            }

            long linkTime = sw.ElapsedMilliseconds - nodeTime;

            // The saved active flag is applied only now, after every node and edge is in place.
            g.Active = item.getValueOrDefault("Active", true);
            sw.Stop();
            // The timing split between nodes and edges is logged only for loads over 50 ms.
            if (sw.ElapsedMilliseconds > 50)
                log.Debug("Loading Graph {0} took {1}ms. {2}ms for {3} Nodes. {4}ms for {5} Edges", g.Name,
                    sw.ElapsedMilliseconds, nodeTime, g.Nodes.Count, linkTime, g.Edges.Count);
            return g;
        }

        bool IProjectResourceUser<IGraph>.FillItem(IGraph newItem, ManagedTreeItem item, LumosIOContext context)
        {
            return false;
        }

        void IProjectResourceUser<IGraph>.BeforeLoad()
        {
        }

        void IProjectResourceUser<IGraph>.AfterLoad()
        {
        }

        void IProjectResourceUser<IGraph>.BeforeFill()
        {
        }

        void IProjectResourceUser<IGraph>.AfterFill()
        {
        }

        void IProjectResourceUser<IGraph>.Skip()
        {
        }
        #endregion

        #region Helper

        /// <summary>
        /// Turns port values into display strings. Null stays null, strings pass through, doubles
        /// and colors use the shared formatting helpers, and anything else uses ToString.
        /// </summary>
        private static string FormatValueForGraphPreview(object o)
        {
            if (o == null) return null;
            if (o is string) return (string)o;
            if (o is double)
            {
                var d = (double)o;
                return d.FormatDouble2();
            }
            if (o is Color)
            {
                Color c = (Color)o;
                return c.FormatColor();
            }
            return o.ToString();
        }
        #endregion

        #region IConsoleMenuProvider

        string IConsoleMenuProvider.MenuDescriptor => "Input";
        int IConsoleMenuProvider.SortIndex => 0;

        /// <summary>
        /// Help text for the console "Input" menu. handleInput also returns it for unknown
        /// commands.
        /// </summary>
        string IConsoleMenuProvider.Menu
        {
            get
            {
                return Environment.NewLine +
                       "status: Prints the overall status." + Environment.NewLine +
                       "graphs: Prints the status of every graph." + Environment.NewLine +
                       "exit: Return to previous menu." + Environment.NewLine +
                       "help: Prints this help." + Environment.NewLine +
                       Environment.NewLine;
            }
        }

        /// <summary>
        /// Commands are case-insensitive. "exit" returns null, and anything unknown, including
        /// "help", returns the menu text. The input must have at least one part.
        /// </summary>
        string IConsoleMenuProvider.handleInput(string[] inputParts, string sessionID)
        {
            switch (inputParts[0].ToLowerInvariant())
            {
                case "status":
                    return printStatus();
                case "graphs":
                    return printGraphs();
                case "exit":
                    return null;
            }
            return ((IConsoleMenuProvider)this).Menu;
        }

        string IConsoleMenuProvider.getPwd(string sessionID)
        {
            return ((IConsoleMenuProvider)this).MenuDescriptor;
        }

        /// <summary>
        /// Reports how many graphs and banks the manager holds right now.
        /// </summary>
        private string printStatus()
        {
            StringBuilder sb = new StringBuilder(512).AppendLine();
            CultureInfo ci = CultureInfo.InvariantCulture;

            sb.AppendFormat("Graphs: {0}", Graphs.Count()).AppendLine();
            sb.AppendFormat("Banks: {0}", RegisteredBanks.Count()).AppendLine();

            sb.AppendLine();
            return sb.ToString();
        }

        /// <summary>
        /// One line per graph. A graph with no parent bank shows "Unknown", and a graph with no
        /// timed run yet shows an average of -1.
        /// </summary>
        private string printGraphs()
        {
            StringBuilder sb = new StringBuilder(512).AppendLine();
            CultureInfo ci = CultureInfo.InvariantCulture;

            foreach (IGraph g in Graphs)
            {
                AverageRoundBuffer arb = _avgGraphProcessTime.TryGetWithDefault(g.ID, null);
                sb.AppendFormat("{0} in Bank {1}, {2} times processed, {3:0.00}ms avg. process time", g.Name,
                    g.ParentBank?.Name ?? "Unknown", ((double)g.ProcessCounter).FormatDecimal(), arb?.PointInTimeAverageValue ?? -1d);
                sb.AppendLine();
            }

            sb.AppendLine();
            return sb.ToString();
        }
        #endregion
    }
}
