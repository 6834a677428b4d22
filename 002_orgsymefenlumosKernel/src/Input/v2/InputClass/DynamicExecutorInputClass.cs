/*
 * Offers numbered dynamic executor slots as items of an input class, rather than real executors.
 * The slot count follows the largest executor count on any page. Page added and removed events
 * from ExecutorManager, plus executor added and removed events on each added page, all raise
 * ClassChanged. DynamicExecutorObject carries only the slot number, from which both its ID and
 * name are derived.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using org.symefen.lumos.Kernel.Project;
using org.symefen.lumos.Kernel.Input.v2.Worker;

namespace org.symefen.lumos.Kernel.Input.v2.InputClass
{
    class DynamicExecutorInputClass : AbstractInputClassProvider<DynamicExecutorNode, DynamicExecutorObject>, IKernelInputClassProvider
    {
        public DynamicExecutorInputClass()
            : base("{fd6c673a-9562-42c5-b36a-7e4a74d74e11}", DynamicExecutorNode.NAME, new DynamicExecutorNode(GraphNodeID.Empty), c => c.ID, c => c.Name)
        {
            ExecutorManager.getInstance().ExecutorPageAdded += ExecutorInputClass_ExecutorPageAdded;
            ExecutorManager.getInstance().ExecutorPageRemoved += ExecutorInputClass_ExecutorPageRemoved;
        }

        void ExecutorInputClass_ExecutorPageRemoved(object sender, ExecutorPageEventArgs e)
        {
            // A removed page loses this provider's handlers so its later executor changes no
            // longer raise ClassChanged.
            e.ExecutorPage.ExecutorAdded -= ExecutorPage_ExecutorAdded;
            e.ExecutorPage.ExecutorRemoved -= ExecutorPage_ExecutorRemoved;
            OnClassChanged();
        }

        void ExecutorInputClass_ExecutorPageAdded(object sender, ExecutorPageEventArgs e)
        {
            // Removing before adding keeps at most one subscription per page, so a page reported
            // as added twice does not raise ClassChanged twice per executor change.
            e.ExecutorPage.ExecutorAdded -= ExecutorPage_ExecutorAdded;
            e.ExecutorPage.ExecutorRemoved -= ExecutorPage_ExecutorRemoved;
            e.ExecutorPage.ExecutorAdded += ExecutorPage_ExecutorAdded;
            e.ExecutorPage.ExecutorRemoved += ExecutorPage_ExecutorRemoved;
            OnClassChanged();
        }

        void ExecutorPage_ExecutorRemoved(object sender, EventArgs e)
        {
            OnClassChanged();
        }

        void ExecutorPage_ExecutorAdded(object sender, EventArgs e)
        {
            OnClassChanged();
        }

        protected override IEnumerable<DynamicExecutorObject> FetchKernelTypes
        {
            get 
            { 
                // Slots run from 1 to the largest executor count over all pages; for example,
                // pages with 4 and 10 executors give slots 1 to 10, and no pages give 1 to 8
                // through DefaultIfEmpty. A single page with no executors gives a maximum of 0 and
                // no slots.
                return 
                    from c in Enumerable.Range(1, ExecutorManager.getInstance().ExecutorPages.Select(c => c.Exectors.Count).DefaultIfEmpty(8).Max())
                    select new DynamicExecutorObject(c);
            }
        }

        /// <summary>
        /// Every input other than Fader Value is treated as BOOL, and every output not listed is
        /// also BOOL; UNKNOWN is returned only when the port name matches neither an input nor an
        /// output of the node.
        /// </summary>
        public override EWellKnownInputType GetAutoGraphIOType(IGraphNode node, IInputElement element)
        {
            String nodeIO = GetInputPortName(node, element);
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

    /// <summary>
    /// Slot numbers start at 1; slot 3 has ID "3" and name "Dynamic Executor 3", so the element ID
    /// and category come straight from the number.
    /// </summary>
    class DynamicExecutorObject
    {
        public readonly int Number;

        public DynamicExecutorObject(int number)
        {
            Number = number;
        }

        public String Name { get { return "Dynamic Executor " + Number; } }

        public String ID { get { return Number.ToString(); } }
    }
}
