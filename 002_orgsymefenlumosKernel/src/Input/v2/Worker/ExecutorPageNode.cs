/*
 * Binds a graph node to one executor page, chosen by the text on its page input, and publishes
 * that page's ID, name, number, column count, child executor IDs and selected state on output
 * ports. AddDefaultPorts creates or reuses the ports and hooks their input changes.
 * setExecutorPageInternal resolves the input through the ExecutorManager singleton. The
 * ExecutorPage setter moves the page-level event subscriptions and refreshes every output.
 * Manager-level page events are subscribed while the node is in a graph. Each setOutput helper
 * returns true only when it wrote a new value, and callers request processing only then.
 */
using System;
using System.Linq;
using System.Text;
using org.symefen.lumos.Kernel.Executor;
using org.symefen.lumos.Kernel.Input.v2.InputClass;
using org.symefen.lumos.Kernel.Naming;
using org.symefen.lumos.Kernel.Project;
using LumosLIB.Kernel.Log;
using org.symefen.lumos.Kernel.GUISession;
using LumosLIB.Tools;
using LumosLIB.Tools.I18n;


namespace org.symefen.lumos.Kernel.Input.v2.Worker
{
    /// <summary>
    /// MemberInputName and MemberInputValue expose the page input port for IWrapperGraphNode.
    /// </summary>
    public class ExecutorPageNode : AbstractNode, IWrapperGraphNode
    {
        /// <summary>
        /// Output ports stay null until AddDefaultPorts runs, so every setOutput helper checks for
        /// a null port before writing.
        /// </summary>
        private IGraphNodeOutputPort outputID;
        private IGraphNodeOutputPort outputName;
        private IGraphNodeOutputPort outputNumber;
        private IGraphNodeOutputPort outputColumnCount;
        private IGraphNodeOutputPort outputChildIDs;
        private IGraphNodeOutputPort outputSelected;

        private IGraphNodeInputPort inputExecutorPage;
        private IGraphNodeInputPort inputSelect;


        private static readonly ILumosLog log = LumosLogger.getInstance(typeof(ExecutorPageNode));
        public static readonly string NAME = DummyT._("Executor Page");
        public static readonly string EXECUTORPAGE_TYPE = "__ExecutorPage";

        private IExecutorPage executorPage;
        /// <summary>
        /// Does nothing when the same page is assigned again. On a real change it detaches the old
        /// page's handlers before attaching new ones, so a replaced page no longer drives this
        /// node's outputs. All outputs are then recomputed, and a null page clears them.
        /// </summary>
        private IExecutorPage ExecutorPage
        {
            get { return executorPage; }
            set
            {
                if (executorPage != value)
                {
                    if (executorPage != null)
                    {
                        executorPage.PropertyChanged -= ExecutorPage_PropertyChanged;
                        ExecutorPage.ExecutorAdded -= ExecutorPage_ExecutorAdded;
                        ExecutorPage.ExecutorRemoved -= ExecutorPage_ExecutorRemoved;
                    }

                    executorPage = value;

                    if (executorPage != null)
                    {
                        executorPage.PropertyChanged += ExecutorPage_PropertyChanged;
                        ExecutorPage.ExecutorAdded += ExecutorPage_ExecutorAdded;
                        ExecutorPage.ExecutorRemoved += ExecutorPage_ExecutorRemoved;
                    }

                    // The ID output is written without the change check the other outputs use, so
                    // it is rewritten on every page change.
                    if (outputID != null) outputID.Value = executorPage?.ID;
                    setOutputName();
                    setOutputNumber();
                    setOutputColumnCount();
                    setOutputChildIDs();
                    setOutputSelected();
                }
            }
        }

        public string MemberInputName => inputExecutorPage.Name;

        /// <summary>
        /// Null when the port holds no value, rather than an empty string.
        /// </summary>
        public string MemberInputValue => inputExecutorPage.Value?.ToString();

        /// <summary>
        /// Returns false when the port is missing or already holds the page's name. When no page is
        /// bound, the name becomes null.
        /// </summary>
        private bool setOutputName()
        {
            if (outputName == null) return false;
            if (Equals(outputName.Value, executorPage?.Name)) return false;
            outputName.Value = executorPage?.Name;

            return true;
        }
        private bool setOutputNumber()
        {
            if (outputNumber == null) return false;
            if (Equals(outputNumber.Value, executorPage?.PageNumber)) return false;
            outputNumber.Value = executorPage?.PageNumber;

            return true;
        }
        private bool setOutputColumnCount()
        {
            if (outputColumnCount == null) return false;
            if (Equals(outputColumnCount.Value, executorPage?.ColumnCount)) return false;
            outputColumnCount.Value = executorPage?.ColumnCount;

            return true;
        }
        /// <summary>
        /// Joins the page's executor IDs with ';': executors with IDs "a", "b" and "c" give
        /// "a;b;c". A bound page whose list yields no IDs gives an empty string, while no page at
        /// all gives null.
        /// </summary>
        private bool setOutputChildIDs()
        {
            if (outputChildIDs == null) return false; ;
            if (executorPage != null)
            {
                StringBuilder builder = new StringBuilder();
                bool first = true;
                foreach (string id in executorPage.Exectors.NullToEmpty().Select(d => d.ID))
                {
                    if (!first) builder.Append(';');
                    builder.Append(id);
                    first = false;
                }
                string val = builder.ToString();
                if (Equals(outputChildIDs.Value, val)) return false;
                outputChildIDs.Value = builder.ToString();
            }
            else
            {
                if (outputChildIDs.Value == null) return false;
                outputChildIDs.Value = null;
            }

            return true;
        }
        /// <summary>
        /// Three outcomes: with no page the output is cleared to null; with a session, the output
        /// becomes true or false; with no session the output is left untouched and false is
        /// returned.
        /// </summary>
        private bool setOutputSelected()
        {
            if (outputSelected == null) return false;

            
            var session = SessionToUse;

            if (ExecutorPage == null)
            {
                if (outputSelected.Value == null) return false;
                outputSelected.Value = null;
            }
            else if (session != null)
            {
                // Selection is looked up per session name, so the same page can read as selected
                // in one session and not in another.
                var selected = ExecutorManager.getInstance().getSelectedExecutorPage(session.Name);
                // Compares by ID string, not object identity, so two page objects with equal IDs
                // count as selected.
                var eq = string.Equals(selected?.ID, ExecutorPage?.ID);
                if (Equals(outputSelected.Value, eq)) return false;

                outputSelected.Value = eq;
            }
            else return false;

            return true;
        }

        public ExecutorPageNode(GraphNodeID id) : base(id, EXECUTORPAGE_TYPE, KnownCategories.EXECUTORS)
        {
            Name = NAME;
        }
        /// <summary>
        /// Resolves the page before subscribing to manager events.
        /// </summary>
        protected override void OnAddedToGraph()
        {
            base.OnAddedToGraph();
            setExecutorPageInternal();

            AssignEvents(true);
        }
        protected override void OnRemovedFromGraph()
        {
            base.OnRemovedFromGraph();
            AssignEvents(false);
        }
        private void SelectedExecutorPageChanged(object sender, ExecutorPageEventArgs args)
        {
            // A disposed node that still receives manager events unsubscribes itself and ignores
            // the event.
            if (IsDisposed)
            {
                AssignEvents(false);
                return;
            }

            if (setOutputSelected()) OnProcessRequested();
        }
        private void ExecutorPageAdded(object sender, ExecutorPageEventArgs e)
        {
            if (IsDisposed)
            {
                AssignEvents(false);
                return;
            }


            // Only an unbound node retries resolution, so a newly added page that matches the
            // input text gets picked up. A page that is already bound is never swapped for the new
            // one.
            if (ExecutorPage == null)
            {
                setExecutorPageInternal();
                OnProcessRequested();
            }
        }
        private void ExecutorPageRemoved(object sender, ExecutorPageEventArgs e)
        {
            if (IsDisposed)
            {
                AssignEvents(false);
                return;
            }


            if (ExecutorPage == null) return;
            // Clears the binding only when the removed page is the one this node holds. The setter
            // then detaches its handlers and nulls the outputs.
            if (Equals(ExecutorPage, e.ExecutorPage))
            {
                ExecutorPage = null;
                OnProcessRequested();
            }
        }
        private void ExecutorPage_PropertyChanged(object sender, PropertyChangedEventArgs args)
        {
            // Several spellings of each property name are accepted. Any other property change is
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
                case "ColumnCount":
                case "Column Count":
                    if (setOutputColumnCount()) OnProcessRequested();
                    break;
            }


        }
        /// <summary>
        /// Adding and removing executors both rebuild the whole ID list. Processing is requested
        /// only if the joined string actually changed.
        /// </summary>
        private void ExecutorPage_ExecutorRemoved(object sender, EventArgs e)
        {
            if (setOutputChildIDs()) OnProcessRequested();
        }
        private void ExecutorPage_ExecutorAdded(object sender, EventArgs e)
        {
            if (setOutputChildIDs()) OnProcessRequested();
        }
        /// <summary>
        /// Only a true SELECT input selects this page in the current session. False, null or an
        /// unconvertible value does nothing, and nothing here ever deselects.
        /// </summary>
        private void select()
        {
            if (ExecutorPage == null) return;
            bool? select = ConvertToBoolResult(inputSelect?.Value);
            var session = SessionToUse;
            if (select == true && session != null) ExecutorManager.getInstance().setSelectedExecutorPage(session.Name, ExecutorPage, true);
        }
        /// <summary>
        /// A freshly created node resolves its page in OnAddedToGraph. A loaded one resolves here
        /// as well, once its restored input value is present.
        /// </summary>
        public override void InitAfterLoadOrCreate(bool load)
        {
            base.InitAfterLoadOrCreate(load);
            if (load) setExecutorPageInternal();
        }
        /// <summary>
        /// Each port is looked up by name first, so ports restored from a saved graph are reused
        /// instead of duplicated. SingleOrDefault throws if two ports share a name.
        /// </summary>
        public override void AddDefaultPorts()
        {
            inputExecutorPage = Inputs.SingleOrDefault(c => c.Name == "ExecutorPage") ?? AddInputPort(inputName: "ExecutorPage");
            inputExecutorPage.ShortName = inputExecutorPage.ShortName = NAME;
            inputExecutorPage.DefaultParameterType = typeof(NameNumberIDValue);
            // Starts from an empty string, which resolves to no page.
            inputExecutorPage.Value = inputExecutorPage.Value ?? string.Empty;
            inputExecutorPage.InputValueChanged += (o, value) =>
            {
                setExecutorPageInternal();
            };

            inputSelect = Inputs.SingleOrDefault(c => c.Name == "SELECT") ?? AddInputPort(inputName: "SELECT");
            inputSelect.ShortName = DummyT._("SELECT");
            inputSelect.DefaultParameterType = typeof(bool);
            // Hidden from the parameter view, so SELECT is driven only through its input
            // connection.
            inputSelect.ShowAsParameter = false;
            inputSelect.InputValueChanged += (o, value) =>
            {
                select();
            };
            
            //outputs
            outputName = Outputs.SingleOrDefault(c => c.Name == "Name") ?? AddOutputPort(outputName: "Name");
            outputName.ShortName = DummyT._("Name");

            outputID = Outputs.SingleOrDefault(c => c.Name == "ID") ?? AddOutputPort(outputName: "ID");
            outputID.ShortName = DummyT._("ID");

            outputNumber = Outputs.SingleOrDefault(c => c.Name == "Number") ?? AddOutputPort(outputName: "Number");
            outputNumber.ShortName = DummyT._("Number");

            outputColumnCount = Outputs.SingleOrDefault(c => c.Name == "Column Count") ?? AddOutputPort(outputName: "Column Count");
            outputColumnCount.ShortName = DummyT._("Column Count");

            outputChildIDs = Outputs.SingleOrDefault(c => c.Name == "Child IDs") ?? AddOutputPort(outputName: "Child IDs");
            outputChildIDs.ShortName = DummyT._("Child IDs");

            outputSelected = Outputs.SingleOrDefault(c => c.Name == "Selected") ?? AddOutputPort(outputName: "Selected");
            outputSelected.ShortName = DummyT._("Selected");
        }
        /// <summary>
        /// Resolution order is page number, then ID, then name. For "3", a page numbered 3 wins if
        /// one exists. Otherwise "3" is tried as an ID and then compared to page names with
        /// EqualsIgnoreCase. If nothing matches, the page becomes null, as it does for blank or
        /// whitespace input.
        /// </summary>
        private void setExecutorPageInternal()
        {

            var factory = inputExecutorPage?.Value;
            var val = factory == null ? string.Empty : factory.ToString();

            if (!string.IsNullOrWhiteSpace(val))
            {
                var manager = ExecutorManager.getInstance();
                uint? vid = val.TryConvertToUInt32();
                if (vid.HasValue)
                {
                    var xpage = manager.GetExecutorPageByNumber(vid.Value);
                    if (xpage != null)
                    {
                        ExecutorPage = xpage;

                        return;
                    }
                }


                var page = manager.GetExecutorPageByID(val);
                if (page != null)
                {
                    ExecutorPage = page;
                    return;
                }


                page = manager.ExecutorPages.FirstOrDefault(c => val.EqualsIgnoreCase(c.Name, true));
                ExecutorPage = page;

            }
            else ExecutorPage = null;
        }
        /// <summary>
        /// Unsubscribes manager events, then clears the page, which also detaches the page-level
        /// handlers and nulls the outputs.
        /// </summary>
        protected override void DisposeHook()
        {
            base.DisposeHook();
            AssignEvents(false);
            ExecutorPage = null;
        }
        /// <summary>
        /// Always removes the handlers first, so repeated registration never subscribes twice.
        /// Passing false only removes them.
        /// </summary>
        private void AssignEvents(bool register)
        {
            var manager = ExecutorManager.getInstance();
            manager.ExecutorPageAdded -= ExecutorPageAdded;
            manager.ExecutorPageRemoved -= ExecutorPageRemoved;
            manager.ExecutorPageSelected -= SelectedExecutorPageChanged;

            if (register)
            {
                manager.ExecutorPageAdded += ExecutorPageAdded;
                manager.ExecutorPageRemoved += ExecutorPageRemoved;
                manager.ExecutorPageSelected += SelectedExecutorPageChanged;
            }
        }

    }
}
