/*
 * Finds node classes as assemblies are scanned and creates instances of them. For each concrete
 * AbstractNode subclass that has a public GraphNodeID constructor, one prototype is built with an
 * empty ID and kept. That list supplies the metadata of the available nodes and gives the class to
 * use when a node is created by type name. A new instance gets its default ports straight away. A
 * saved instance first restores its stored ports.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using org.symefen.lumos.Kernel.AssemblyScan;
using org.symefen.lumos.Kernel.Exceptions;
using org.symefen.lumos.Kernel.Input.v2.Worker;
using org.symefen.lumos.Kernel.Resource;
using LumosLIB.Kernel.Log;
using LumosLIB.Tools;
using LumosLIB.Tools.I18n;

namespace org.symefen.lumos.Kernel.Input.v2.Worker
{
    public class WorkerNodeFactory : AbstractNodeFactory, IAssemblyListener
    {
        private static readonly ILumosLog log = LumosLogger.getInstance<WorkerNodeFactory>();
        /// <summary>
        /// One prototype per scanned class, in scan order; it is used only to read Type, Name,
        /// Description and Category and to give the class for new instances.
        /// </summary>
        private readonly List<AbstractNode> _prototypes = new List<AbstractNode>();

        public WorkerNodeFactory() : base("WorkerNodeFactory")
        {

        }

        public override IEnumerable<GraphNodeMetadata> AvailableNodes
        {
            get
            {
                foreach (AbstractNode t in _prototypes)
                {
                    yield return new GraphNodeMetadata(GraphNodeID.Empty, t.Type, t.Name, t.Description,
                        t.Category);
                }
            }
        }

        public override IGraphNode createNewInstance(GraphNodeID newId, GraphNodeMetadata m)
        {
            if (m == null) throw new ArgumentNullException(nameof(m));
            // Returns null instead of throwing when no prototype has this type, and the
            // null-conditional skips the port setup.
            AbstractNode retI = createNode(newId, m.Type);
            retI?.AddDefaultPorts();
            return retI;
        }

        public override IGraphNode createSavedInstance(ManagedTreeItem item)
        {
            if (!item.hasValue<GraphNodeID>("ID"))
                throw ItemLoadException.UnableToLoadIn("ID", "GraphNode", "WorkerNodeFactory");
            GraphNodeID id = item.getValue<GraphNodeID>("ID");

            AbstractNode ret = createNode(id, item.Name);
            if (ret == null)
                throw new ItemLoadException(
                    Translatable._("Unable to create a Node for Type: {0}", item.Name));

            // Stored ports are restored before AddDefaultPorts, so the name lookups there find
            // them and keep their IDs instead of adding duplicates.
            ret.LoadInputPorts(LoadInputPortIDsAndNames(item));
            ret.LoadOutputPorts(LoadOutputPortIDsAndNames(item));
            ret.AddDefaultPorts();
            return ret;
        }

        private AbstractNode createNode(GraphNodeID id, string type)
        {
            // If two classes report the same Type, the prototype scanned first wins.
            AbstractNode proto = _prototypes.FirstOrDefault(c => c.Type == type);
            if (proto == null) return null;
            // Builds a new object of the prototype's class with the given ID; the prototype itself
            // is never handed out.
            return (AbstractNode) Activator.CreateInstance(proto.GetType(), id);
        }


        Type[] IAssemblyListener.ListeningTypes => new[] {typeof(AbstractNode)};

        void IAssemblyListener.scanNewType(Type t, EAssemblyType type)
        {
            // These checks ensure the reflective call below has a matching constructor.
            if (t.IsClass && !t.IsAbstract &&
                ReflectionTools.isClassOrSubclass(t, typeof(AbstractNode)) &&
                ReflectionTools.hasPublicConstructorWithTypes(t, typeof(GraphNodeID)))
            {
                try
                {
                    // The constructor runs here once per class, so a class whose constructor
                    // throws is logged and left out of AvailableNodes.
                    AbstractNode proto =
                        (AbstractNode) Activator.CreateInstance(t,
                            GraphNodeID.Empty);
                    _prototypes.Add(proto);
                }
                catch (Exception e)
                {
                    log.Error("Unable to Initialize Prototype for WorkerNode {0}", e, t);
                }
            }
        }

        void IAssemblyListener.typeRemoved(Type t, EAssemblyType type)
        {
        }
    }
}
