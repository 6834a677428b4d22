/*
 * Exposes each executor page of ExecutorManager as an item of an input class, keyed by page ID and
 * grouped under the page name. Page added and removed events raise ClassChanged so the element
 * lists follow the current pages.
 */
using System.Collections.Generic;
using org.symefen.lumos.Kernel.Executor;
using org.symefen.lumos.Kernel.Project;
using org.symefen.lumos.Kernel.Input.v2.Worker;

namespace org.symefen.lumos.Kernel.Input.v2.InputClass
{
    class ExecutorPageInputClass : AbstractInputClassProvider<ExecutorPageNode, IExecutorPage>, IKernelInputClassProvider
    {
        public ExecutorPageInputClass()
            : base("{2a96ca0e-05d7-414a-86f1-2049d3ae1cd8}", ExecutorPageNode.NAME, new ExecutorPageNode(GraphNodeID.Empty), c => c.ID, c => c.Name)
        {
            ExecutorManager.getInstance().ExecutorPageAdded += ExecutorPageInputClass_ExecutorPageAdded;
            ExecutorManager.getInstance().ExecutorPageRemoved += ExecutorPageInputClass_ExecutorPageRemoved;
        }

        void ExecutorPageInputClass_ExecutorPageRemoved(object sender, ExecutorPageEventArgs e)
        {
            OnClassChanged();
        }

        void ExecutorPageInputClass_ExecutorPageAdded(object sender, ExecutorPageEventArgs e)
        {
            OnClassChanged();
        }

        protected override IEnumerable<IExecutorPage> FetchKernelTypes
        {
            get { return ExecutorManager.getInstance().ExecutorPages; }
        }

        /// <summary>
        /// Only the SELECT input has a type; the other inputs fall through to the output lookup and
        /// end as UNKNOWN. Outputs map ID, Name and Child IDs to STRING, Number and Column Count to
        /// DOUBLE, and Selected to BOOL.
        /// </summary>
        public override EWellKnownInputType GetAutoGraphIOType(IGraphNode node, IInputElement element)
        {
            var nodeIO = GetInputPortName(node, element);
            switch (nodeIO)
            {
                case "SELECT":
                    return EWellKnownInputType.BOOL;
            }
            nodeIO = GetOutputPortName(node, element);
            switch (nodeIO)
            {
                case "ID":
                case "Name":
                case "Child IDs":
                    return EWellKnownInputType.STRING;
                case "Number":
                case "Column Count":
                    return EWellKnownInputType.DOUBLE;
                case "Selected":
                    return EWellKnownInputType.BOOL;
            }
            return EWellKnownInputType.UNKNOWN;
        }
    }
}
