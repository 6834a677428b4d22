using LumosLIB.Kernel.Log;
using LumosLIB.Tools.I18n;
using System;
using System.Linq;

namespace org.symefen.lumos.Kernel.Input.v2.Worker
{

    /// <summary>
    /// Toggles the highlight flag.
    /// </summary>
    public class HighlightNode : AbstractNode
    {

        private static readonly ILumosLog log = LumosLogger.getInstance(typeof(HighlightNode));

        /// <summary>
        /// Gets the names of the node.
        /// </summary>
        public static readonly string NAME = DummyT._("Highlight");

        /// <summary>
        /// Gets the node type.
        /// </summary>
        public static readonly string HIGHLIGHT_TYPE = "__Highlight";

        private IGraphNodeOutputPort outputEnabled;
        private IGraphNodeInputPort inputEnabled;

        /// <summary>
        /// Mirrors the session's highlight flag. It writes only when the value differs and returns
        /// true when it wrote.
        /// </summary>
        private bool setOutputEnabled()
        {
            if (outputEnabled == null) return false;
            // If there is no session, the comparison is against null, so the output is left alone
            // only while it is already null.
            if (Equals(outputEnabled.Value, SessionToUse?.Highlight)) return false;
            outputEnabled.Value = SessionToUse?.Highlight;
            return true;
        }

        private void setInputEnabled()
        {
            // A value is applied only when it converts to a boolean. Unconvertible input leaves
            // the session's highlight unchanged.
            bool? value = ConvertToBoolResult(inputEnabled.Value);
            if (value != null && SessionToUse != null) SessionToUse.Highlight = value.Value;
        }

        /// <summary>
        /// Initializes a new instance of the HighlightNode class.
        /// </summary>
        /// <param name="id">the id</param>
        public HighlightNode(GraphNodeID id)
            : base(id, HIGHLIGHT_TYPE, KnownCategories.GENERALS)
        {
            Name = NAME;
        }

        /// <summary>
        /// Called once when the node is added to a graph
        /// </summary>
        protected override void OnAddedToGraph()
        {
            base.OnAddedToGraph();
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
        /// Adds all default ports to the node
        /// </summary>
        public override void AddDefaultPorts()
        {
            inputEnabled = Inputs.SingleOrDefault((c) => c.Name == "Enabled") ?? AddInputPort(null, "Enabled");
            inputEnabled.ShortName = DummyT._("Enabled");
            inputEnabled.ShowAsParameter = false;
            inputEnabled.DefaultParameterType = typeof(bool);
            inputEnabled.InputValueChanged += (GraphNodePortID sender, object value) =>
            {
                setInputEnabled();
            };

            outputEnabled = Outputs.SingleOrDefault((c) => c.Name == "Enabled") ?? AddOutputPort(null, "Enabled");
            outputEnabled.ShortName = DummyT._("Enabled");
            // The output is seeded from the session right away instead of waiting for the first
            // HighlightChanged event.
            setOutputEnabled();
        }

        /// <summary>
        /// Called once when the node gets disposed
        /// </summary>
        protected override void DisposeHook()
        {
            base.DisposeHook();
            assignEvents(false);
        }

        /// <summary>
        /// Without a session, nothing is hooked, so the output never follows highlight changes.
        /// Removing before adding keeps a single subscription.
        /// </summary>
        private void assignEvents(bool register)
        {
            if (SessionToUse == null) return;
            SessionToUse.HighlightChanged -= HighlightChanged;
            if (register) SessionToUse.HighlightChanged += HighlightChanged;
        }

        private void HighlightChanged(object sender, EventArgs e)
        {
            // Processing is requested only when the flag actually differs from the output.
            if (setOutputEnabled()) OnProcessRequested();
        }
    }
}
