/*
 * Exposes every executor known to ExecutorManager as an item of an input class, with element IDs
 * built from the executor ID and categories from its name. Executor added and removed events raise
 * ClassChanged so the element lists are rebuilt.
 */
using System.Collections.Generic;
using org.symefen.lumos.Kernel.Project;
using org.symefen.lumos.Kernel.Input.v2.Worker;
using org.symefen.lumos.Kernel.Executor;

namespace org.symefen.lumos.Kernel.Input.v2.InputClass
{
    class ExecutorInputClass : AbstractInputClassProvider<ExecutorNode, IExecutor>, IKernelInputClassProvider
    {
        public ExecutorInputClass()
            : base("{89116108-0a5e-4c9c-a085-86d84d1ac1dd}", ExecutorNode.NAME, new ExecutorNode(GraphNodeID.Empty), c => c.ID, c => c.Name)
        {
            // Adding or removing an executor changes the item set, so both events trigger a
            // rebuild.
            ExecutorManager.getInstance().ExecutorAdded += ExecutorInputClass_ExecutorAdded;
            ExecutorManager.getInstance().ExecutorRemoved += ExecutorInputClass_ExecutorRemoved;
        }

        void ExecutorInputClass_ExecutorRemoved(object sender, ExecutorEventArgs e)
        {
            OnClassChanged();
        }

        void ExecutorInputClass_ExecutorAdded(object sender, ExecutorEventArgs e)
        {
            OnClassChanged();
        }

        protected override IEnumerable<IExecutor> FetchKernelTypes
        {
            get { return ExecutorManager.getInstance().Executors; }
        }

        /// <summary>
        /// Input ports are tried first: Fader Value is DOUBLE and any other input is BOOL. For
        /// outputs, ID and Name are STRING, Fader Value and Number are DOUBLE, and the rest are
        /// BOOL. UNKNOWN is returned only when neither lookup finds the port on the node.
        /// </summary>
        public override EWellKnownInputType GetAutoGraphIOType(IGraphNode node, IInputElement element)
        {
            var nodeIO = GetInputPortName(node, element);
            if (nodeIO != null)
            {
                switch (nodeIO)
                {
                    case "Fader Value":
                        return EWellKnownInputType.DOUBLE;
                    default:
                        return EWellKnownInputType.BOOL;
                }
            }
            nodeIO = GetOutputPortName(node, element);
            if (nodeIO != null)
            {
                switch (nodeIO)
                {
                    case "ID":
                    case "Name":
                        return EWellKnownInputType.STRING;
                    case "Fader Value":
                    case "Number":
                        return EWellKnownInputType.DOUBLE;
                    default:
                        return EWellKnownInputType.BOOL;
                }
            }
            return EWellKnownInputType.UNKNOWN;
        }
    }
}
