/*
 * Mirrors the executor page currently selected in this node's GUI session onto five output ports,
 * and lets graph inputs change that selection. While the node is in a graph it listens to the
 * ExecutorManager's page added, removed and selected events. When the selection changes for its
 * own session, it swaps ExecurorPage, whose setter moves the page-level subscriptions to the new
 * page and refreshes every output. Each output setter returns true only when the port value
 * actually changed, and callers request processing only in that case. Inputs turn into
 * ExecutorManager calls that select a page by number, ID or name, or step up, down, first or last.
 */
using LumosLIB.Kernel.Log;
using LumosLIB.Tools;
using LumosLIB.Tools.I18n;
using org.symefen.lumos.Kernel.Executor;
using org.symefen.lumos.Kernel.GUISession;
using org.symefen.lumos.Kernel.Naming;
using org.symefen.lumos.Kernel.Project;
using System;
using System.Linq;
using System.Text;

namespace org.symefen.lumos.Kernel.Input.v2.Worker
{
    /// <summary>
    /// Holds informations about the selected executor page in a GUI session.
    /// </summary>
    public class SelectedExecurorPageNode : AbstractNode
    {

        private static readonly ILumosLog log = LumosLogger.getInstance(typeof(SelectedExecurorPageNode));

        /// <summary>
        /// Gets the names of the node.
        /// </summary>
        public static readonly string NAME = DummyT._("Selected Executor Page");

        /// <summary>
        /// Gets the node type.
        /// </summary>
        public static readonly string SELECTEDEXECUTORPAGE_TYPE = "__SelectedExecutorPage";

        /// <summary>
        /// Output ports stay null until AddDefaultPorts runs, so every setter checks for null and
        /// does nothing before then.
        /// </summary>
        private IGraphNodeOutputPort outputID;
        private IGraphNodeOutputPort outputName;
        private IGraphNodeOutputPort outputNumber;
        private IGraphNodeOutputPort outputColumnCount;
        private IGraphNodeOutputPort outputChildIDs;

        /// <summary>
        /// Input ports whose InputValueChanged handlers, wired in AddDefaultPorts, drive page
        /// selection through the ExecutorManager.
        /// </summary>
        private IGraphNodeInputPort inputSelectExecutorPage;
        private IGraphNodeInputPort inputUp;
        private IGraphNodeInputPort inputDown;
        private IGraphNodeInputPort inputFirst;
        private IGraphNodeInputPort inputLast;

        /// <summary>
        /// Backing field for ExecurorPage. It is only set through the property, so page event
        /// subscriptions always follow the held page.
        /// </summary>
        private IExecutorPage execurorPage;

        /// <summary>
        /// Initializes a new instance of the SelectedExecurorPageNode class.
        /// </summary>
        /// <param name="id">the id</param>
        public SelectedExecurorPageNode(GraphNodeID id)
            : base(id, SELECTEDEXECUTORPAGE_TYPE, KnownCategories.EXECUTORS)
        {

            this.Name = NAME;
        }

        /// <summary>
        /// Called once when the node is added to a graph
        /// </summary>
        protected override void OnAddedToGraph()
        {
            base.OnAddedToGraph();
            // assignEvents removes the handlers before adding them, so calling it more than once
            // still leaves one subscription per event.
            assignEvents(true);
        }

        /// <summary>
        /// Called once when the node is removed from a graph
        /// </summary>
        protected override void OnRemovedFromGraph()
        {
            base.OnRemovedFromGraph();
            assignEvents(false);
        }

        /// <summary>
        /// Holds the session's selected page. The setter re-points the Name, Number, Column Count
        /// and Child IDs handlers and rewrites all outputs.
        /// </summary>
        private IExecutorPage ExecurorPage
        {
            get => execurorPage;
            set
            {
                // This is a reference comparison, so assigning the same page again skips the
                // resubscription and the output refresh.
                if (execurorPage != value)
                {
                    if (execurorPage != null)
                    {
                        // Detaches from the old page first, so edits to that page no longer reach
                        // this node's outputs.
                        execurorPage.PropertyChanged -= ExecutorPage_PropertyChanged;
                        ExecurorPage.ExecutorAdded -= ExecurorPage_ExecutorAdded;
                        ExecurorPage.ExecutorRemoved -= ExecurorPage_ExecutorRemoved;
                    }
                    execurorPage = value;
                    if (execurorPage != null)
                    {
                        execurorPage.PropertyChanged += ExecutorPage_PropertyChanged;
                        ExecurorPage.ExecutorAdded += ExecurorPage_ExecutorAdded;
                        ExecurorPage.ExecutorRemoved += ExecurorPage_ExecutorRemoved;
                    }
                    // The ID output is written directly without a change check, unlike the four
                    // setters that follow.
                    if (outputID != null) outputID.Value = execurorPage?.ID;
                    setOutputName();
                    setOutputNumber();
                    setOutputColumnCount();
                    setOutputChildIDs();

                }
            }
        }

        /// <summary>
        /// object.Equals treats two nulls as equal, so a null name on a null page reports no
        /// change.
        /// </summary>
        private bool setOutputName()
        {
            if (outputName == null) return false;
            if (object.Equals(outputName.Value, execurorPage?.Name)) return false;
            outputName.Value = execurorPage?.Name;
            return true;
        }

        private bool setOutputNumber()
        {
            if (outputNumber == null) return false;
            // PageNumber is boxed before the comparison, and boxed numbers compare by value, so a
            // stored 3 and a new 3 count as unchanged.
            if (object.Equals(outputNumber.Value, execurorPage?.PageNumber)) return false;
            outputNumber.Value = execurorPage?.PageNumber;
            return true;
        }

        private bool setOutputColumnCount()
        {
            if (outputColumnCount == null) return false;
            if (object.Equals(outputColumnCount.Value, execurorPage?.ColumnCount)) return false;
            outputColumnCount.Value = execurorPage?.ColumnCount;
            return true;
        }

        /// <summary>
        /// Joins the IDs of the page's executors with ';'. For example, executors "a", "b" and "c"
        /// give "a;b;c", and no executors give an empty string. When no page is held the output is
        /// set to null.
        /// </summary>
        private bool setOutputChildIDs()
        {
            if (outputChildIDs == null)
            {
                return false;
            }
            else if (execurorPage != null)
            {
                StringBuilder sb = new StringBuilder();
                bool first = true;
                // The executor collection goes through LumosTools.NullToEmpty before its IDs are
                // read.
                foreach (string executorID in LumosTools.NullToEmpty(execurorPage.Exectors).Select((d) => d.ID))
                {
                    if (!first) sb.Append(';');
                    sb.Append(executorID);
                    first = false;
                }
                string executorIDS = sb.ToString();
                if (object.Equals(outputChildIDs.Value, executorIDS))
                {
                    return false;
                }
                outputChildIDs.Value = sb.ToString();
            }
            else if (outputChildIDs.Value != null)
            {
                outputChildIDs.Value = null;
            }
            else
            {
                // No page is held and the port is already null, so nothing changed.
                return false;
            }
            return true;
        }


        /// <summary>
        /// Handles both page added and page removed. It only requests reprocessing and leaves the
        /// outputs unchanged. A disposed node uses the event to drop its manager subscriptions
        /// instead.
        /// </summary>
        private void ExecurorPageChanged(Object sender, ExecutorPageEventArgs args)
        {
            if (this.IsDisposed)
            {
                assignEvents(false);
            }
            else
                OnProcessRequested();
        }

        private void SelectedExecutorPageChanged(Object sender, SelectedExecutorPageEventArgs args)
        {
            if (this.IsDisposed)
            {
                assignEvents(false);
                return;
            }

            // Selections in other sessions are ignored. If SessionToUse is null, only an event
            // whose session name is also null matches.
            if (string.Equals(args.SessionName, SessionToUse?.Name))
            {
                // The page is fetched from the manager by session name, not taken from the event
                // arguments.
                this.ExecurorPage = ExecutorManager.getInstance().getSelectedExecutorPage(args.SessionName);
                OnProcessRequested();
            }
        }

        private void ExecutorPage_PropertyChanged(object sender, PropertyChangedEventArgs args)
        {
            // Each property is accepted under several spellings. Any other property name is
            // ignored.
            switch (args.PropertyName)
            {
                case "Name":
                case "Page Name":
                    if (setOutputName()) OnProcessRequested();
                    break;
                case "Number":
                case "PageNumber":
                case "Page Number":
                    if (setOutputNumber()) OnProcessRequested();
                    break;
                case "ColCount":
                case "Column Count":
                    if (setOutputColumnCount()) OnProcessRequested();
                    break;
            }
        }

        private void ExecurorPage_ExecutorRemoved(object sender, EventArgs e)
        {
            if (setOutputChildIDs()) OnProcessRequested();
        }

        private void ExecurorPage_ExecutorAdded(object sender, EventArgs e)
        {
            if (setOutputChildIDs()) OnProcessRequested();
        }

        /// <summary>
        /// Does nothing while no page is held, that is, until a selection event for this session
        /// has arrived.
        /// </summary>
        private void selectExecutorPage()
        {
            if (this.ExecurorPage == null)
                return;
            // The raw input value is resolved by number, then ID, then name. If nothing resolves,
            // the selection is left unchanged.
            IExecutorPage executorPage = getExecutorPage(inputSelectExecutorPage?.Value);
            if (executorPage != null)
                ExecutorManager.getInstance().setSelectedExecutorPage(SessionToUse.Name, executorPage, true);
        }

        private void up()
        {
            if (this.ExecurorPage == null)
                return;
            // Only a bool true triggers the step. False, null or non-bool values are ignored, so
            // the step fires each time the input changes to true.
            if (inputUp?.Value is bool && ((bool)inputUp.Value))
                ExecutorManager.getInstance().setSelectedExecutorPageUp(SessionToUse.Name);
        }


        private void down()
        {
            if (this.ExecurorPage == null)
                return;
            if (inputDown?.Value is bool && ((bool)inputDown.Value))
                ExecutorManager.getInstance().setSelectedExecutorPageDown(SessionToUse.Name);
        }

        private void first()
        {
            if (this.ExecurorPage == null)
                return;
            if (inputFirst?.Value is bool && ((bool)inputFirst.Value))
                ExecutorManager.getInstance().setSelectedExecutorPageFirst(SessionToUse.Name);
        }

        private void last()
        {
            if (this.ExecurorPage == null)
                return;
            if (inputLast?.Value is bool && ((bool)inputLast.Value))
                ExecutorManager.getInstance().setSelectedExecutorPageLast(SessionToUse.Name);
        }

        /// <summary>
        /// Adds all default ports to the node
        /// </summary>
        public override void AddDefaultPorts()
        {
            // Ports are looked up by name before being created, so ports that already exist on the
            // node are reused rather than duplicated.
            inputSelectExecutorPage = Inputs.SingleOrDefault((c) => c.Name == "Select ExecutorPage") ?? AddInputPort(null, "Select ExecutorPage");
            inputSelectExecutorPage.ShortName = DummyT._("S. ExecutorPage");
            inputSelectExecutorPage.DefaultParameterType = typeof(object);
            inputSelectExecutorPage.ShowAsParameter = false;
            inputSelectExecutorPage.InputValueChanged += (o, value) => { selectExecutorPage(); };

            inputUp = Inputs.SingleOrDefault((c) => c.Name == "UP") ?? AddInputPort(null, "UP");
            inputUp.ShortName = DummyT._("UP");
            inputUp.DefaultParameterType = typeof(bool);
            inputUp.ShowAsParameter = false;
            inputUp.InputValueChanged += (o, value) => { up(); };

            inputDown = Inputs.SingleOrDefault((c) => c.Name == "DOWN") ?? AddInputPort(null, "DOWN");
            inputDown.ShortName = DummyT._("DOWN");
            inputDown.DefaultParameterType = typeof(bool);
            inputDown.ShowAsParameter = false;
            inputDown.InputValueChanged += (o, value) => { down(); };

            inputFirst = Inputs.SingleOrDefault((c) => c.Name == "FIRST") ?? AddInputPort(null, "FIRST");
            inputFirst.ShortName = DummyT._("FIRST");
            inputFirst.DefaultParameterType = typeof(bool);
            inputFirst.ShowAsParameter = false;
            inputFirst.InputValueChanged += (o, value) => { first(); };

            inputLast = Inputs.SingleOrDefault((c) => c.Name == "LAST") ?? AddInputPort(null, "LAST");
            inputLast.ShortName = DummyT._("LAST");
            inputLast.DefaultParameterType = typeof(bool);
            inputLast.ShowAsParameter = false;
            inputLast.InputValueChanged += (o, value) => { last(); };

            outputName = Outputs.SingleOrDefault((c) => c.Name == "Name") ?? AddOutputPort(null, "Name");
            outputName.ShortName = DummyT._("Name");

            outputID = Outputs.SingleOrDefault((c) => c.Name == "ID") ?? AddOutputPort(null, "ID");
            outputID.ShortName = DummyT._("ID");

            outputNumber = Outputs.SingleOrDefault((c) => c.Name == "Number") ?? AddOutputPort(null, "Number");
            outputNumber.ShortName = DummyT._("Number");

            outputColumnCount = Outputs.SingleOrDefault((c) => c.Name == "Column Count") ?? AddOutputPort(null, "Column Count");
            outputColumnCount.ShortName = DummyT._("Column Count");

            outputChildIDs = Outputs.SingleOrDefault((c) => c.Name == "Child IDs") ?? AddOutputPort(null, "Child IDs");
            outputChildIDs.ShortName = DummyT._("Child IDs");
        }

        /// <summary>
        /// Resolves a text value to a page. Null or whitespace gives null. Otherwise it tries the
        /// text as a page number, then as a page ID, then as a name ignoring case. For example, "5"
        /// returns page number 5 if one exists, and falls back to a page with ID "5" or named "5".
        /// </summary>
        private static IExecutorPage getExecutorPage(object newValue)
        {
            var manager = ExecutorManager.getInstance();
            string text = newValue == null ? string.Empty : newValue.ToString();

            if (!string.IsNullOrWhiteSpace(text))
            {
                // A null result means the text is not a valid unsigned 32-bit number, and the
                // lookup skips straight to the ID.
                uint? number = text.TryConvertToUInt32();
                if (number != null)
                {
                    IExecutorPage page = manager.GetExecutorPageByNumber(number.Value);
                    if (page != null)
                    {
                        return page;
                    }
                }
                IExecutorPage executorPage = manager.GetExecutorPageByID(text);
                if (executorPage != null)
                {
                    return executorPage;
                }
                // Returns the first page whose name matches, or null when none does.
                IExecutorPage named = manager.ExecutorPages.FirstOrDefault((c) => text.EqualsIgnoreCase(c.Name, true));
                return named;
            }
            return null;
        }

        /// <summary>
        /// Called once when the node gets disposed
        /// </summary>
        protected override void DisposeHook()
        {
            // The manager handlers are removed before the page is cleared, so a late selection
            // event cannot assign a new page.
            base.DisposeHook();
            assignEvents(false);
            // Setting null detaches the page handlers, nulls the ID, Name, Number, Column Count
            // and Child IDs outputs, and drops the page reference.
            ExecurorPage = null;
        }

        /// <summary>
        /// Always unsubscribes first, so register=false fully detaches and register=true never
        /// subscribes twice. One handler serves both page added and page removed.
        /// </summary>
        private void assignEvents(bool register)
        {
            IExecutorManager em = ExecutorManager.getInstance();
            em.ExecutorPageAdded -= ExecurorPageChanged;
            em.ExecutorPageRemoved -= ExecurorPageChanged;
            em.ExecutorPageSelected -= SelectedExecutorPageChanged;

            if (register)
            {
                em.ExecutorPageAdded += ExecurorPageChanged;
                em.ExecutorPageRemoved += ExecurorPageChanged;
                em.ExecutorPageSelected += SelectedExecutorPageChanged;
            }
        }
    }
}
