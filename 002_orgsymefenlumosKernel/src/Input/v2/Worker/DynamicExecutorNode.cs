/*
 * A graph node that takes its executor from the executor page currently selected for its GUI
 * session, using a one-based number read from its "Executor" input port. The constructor
 * subscribes to the manager's page-selected event and DisposeHook unsubscribes it; each page
 * change re-resolves the executor and then requests processing.
 */
using LumosLIB.Kernel.Log;
using LumosLIB.Tools;
using System;
using System.Linq;
using LumosLIB.Tools.I18n;

using org.symefen.lumos.Kernel.GUISession;
using org.symefen.lumos.Kernel.Project;

namespace org.symefen.lumos.Kernel.Input.v2.Worker
{
    public class DynamicExecutorNode : ExecutorNode
    {
        private static readonly ILumosLog log = LumosLogger.getInstance(typeof(DynamicExecutorNode));

        public static readonly String NAME = DummyT._("Dynamic Executor");
        public static readonly String DYNAMICEXECUTOR_TYPE = "__DynamicExecutor";

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="id">Global unique identifier for graph node instance</param>
        public DynamicExecutorNode(GraphNodeID id)
            : base(id, DYNAMICEXECUTOR_TYPE)
        {
            this.Name = NAME; // localized name for DynamicExecutorNode type

            ExecutorManager.getInstance().ExecutorPageSelected +=
                new EventHandler<SelectedExecutorPageEventArgs>(SelectedExecutorPageChanged);
        }

        protected override void DisposeHook()
        {
            base.DisposeHook();
            // A new delegate over the same instance and method compares equal, so this removes the
            // handler added in the constructor.
            ExecutorManager.getInstance().ExecutorPageSelected -=
                new EventHandler<SelectedExecutorPageEventArgs>(SelectedExecutorPageChanged);
        }

        private void SelectedExecutorPageChanged(object sender, ExecutorPageEventArgs args)
        {
            // The executor is resolved first so the requested processing sees the executor from
            // the newly selected page.
            this.setExecutorInternal();
            this.OnProcessRequested();
        }

        protected override void setExecutorInternal()
        {
            try
            {
                // SingleOrDefault throws if several ports share this name; the catch below logs
                // that case.
                IGraphNodeInputPort portExecutor = this.Inputs.SingleOrDefault(c => c.Name == "Executor");
                if (portExecutor == default(IGraphNodeInputPort))
                {
                    log.Debug("Input Executor not exists");
                    return;
                }
                Object value = portExecutor?.Value;
                String text = value == null ? String.Empty : value.ToString();
                if (!String.IsNullOrWhiteSpace(text))
                {
                    // Text that does not parse leaves the current executor unchanged, unlike blank
                    // text, which clears it.
                    UInt32? executornumber = LumosTools.TryConvertToUInt32(text);
                    if (executornumber != null)
                    {
                        // Converts the one-based input to a list index, e.g. "1" gives 0 and "0"
                        // gives -1, which the check below rejects.
                        Int32 number = (Int32)executornumber - 1;
                        Kernel.Executor.IExecutorPage executorPage =
                            ExecutorManager.getInstance().getSelectedExecutorPage(((IGUISession)SessionToUse).Name);

                        // A missing page or an index outside the page's executor list clears the
                        // executor.
                        if (executorPage != null && number >= 0 && executorPage.Exectors.Count > number)
                        {
                            this.Executor = executorPage.Exectors[number];
                        }
                        else
                        {
                            this.Executor = null;
                        }
                    }
                }
                else
                {
                    this.Executor = null;
                }
            }
            catch (Exception ex)
            {
                // On any exception the executor keeps whatever value it had before.
                log.Error(String.Empty, ex);
            }
        }
    }
}
