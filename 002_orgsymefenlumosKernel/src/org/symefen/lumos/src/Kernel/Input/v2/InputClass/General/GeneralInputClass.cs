/*
 * Input class that offers three on/off elements, Highlight, Blackout and Freeze, each usable as
 * both source and sink. Element ids are built from the class ID, a feature name and "Enabled".
 * CreateAndAddGraphNode reads the feature name back out of an id to find or create the matching
 * node in a graph, and it reuses an existing node, so repeated calls never add a second one of
 * that type. Every port is named "Enabled" and typed YesNo, with a range from false to true.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Runtime.Remoting;
using System.Security.Permissions;
using LumosLIB.Kernel;
using LumosLIB.Tools.I18n;
using org.symefen.lumos.Kernel.Input.v2;
using org.symefen.lumos.Kernel.Input.v2.InputClass;
using org.symefen.lumos.Kernel.Input.v2.Worker;

namespace org.symefen.lumos.src.Kernel.Input.v2.InputClass.General {

    public class GeneralInputClass : LumosRemoteObject, IKernelInputClassProvider {


        public event EventHandler ClassChanged;

        public string ID {
            get {
                return "{c5fc6819-3dde-4463-b298-5648f54ae25a}";
            }
        }

        public string DisplayName {
            get {
                return DummyT._("General");
            }
        }


        /// <summary>
        /// Builds a new array on every read. Each element sits in a category nested as this class's
        /// display name over the node's NAME.
        /// </summary>
        public IInputElement[] FlatSourceElements {
            get {
                List<IInputElement> ret = new List<IInputElement>();

                string id;

                id = GenericInputClassInputElement.BuildID(this.ID, "Highlight", "Enabled");
                ret.Add(new GenericInputClassInputElement(id, DummyT._("Enabled"), new ParameterCategory(this.DisplayName, new ParameterCategory(HighlightNode.NAME))));

                id = GenericInputClassInputElement.BuildID(this.ID, "Blackout", "Enabled");
                ret.Add(new GenericInputClassInputElement(id, DummyT._("Enabled"), new ParameterCategory(this.DisplayName, new ParameterCategory(BlackoutNode.NAME))));

                id = GenericInputClassInputElement.BuildID(this.ID, "Freeze", "Enabled");
                ret.Add(new GenericInputClassInputElement(id, DummyT._("Enabled"), new ParameterCategory(this.DisplayName, new ParameterCategory(FreezeNode.NAME))));

                return ret.ToArray();
            }
        }

        /// <summary>
        /// Sinks are the same three elements, built anew on each read.
        /// </summary>
        public IInputElement[] FlatSinkElements {
            get {
                return FlatSourceElements;
            }
        }

        /// <summary>
        /// Only the first parsed segment is compared with ID; if ParseIDs yields nothing, First
        /// throws.
        /// </summary>
        public bool IsInputElementFrom(String elementId) {
            var id = GenericInputClassInputElement.ParseIDs(elementId).First();
            return (id == ID);
        }

        public IGraphNode CreateAndAddGraphNode(IGraph graph, IInputElement element) {
            if (element == null) {
                return null;
            }

            // The second id segment selects the feature. For a shorter id, ElementAtOrDefault
            // gives null, which matches no case and ends in the final return null.
            switch (GenericInputClassInputElement.ParseIDs(element.ID).ElementAtOrDefault(1)) {
                case "Highlight":
                    // Reuses the first HighlightNode already in the graph instead of adding
                    // another.
                    var hlNode = graph.Nodes.OfType<HighlightNode>().FirstOrDefault();
                    if (hlNode != null)
                        return hlNode;

                    // The value from graph.CreateNode() and the type constant go to InputManager,
                    // and its result is added to the graph and returned; the Blackout and Freeze
                    // cases below follow the same steps.
                    var newHlNode = InputManager.getInstance().CreateNode(graph.CreateNode(), HighlightNode.HIGHLIGHT_TYPE);
                    graph.AddNode(newHlNode);
                    return newHlNode;

                case "Blackout":
                    var bcNode = graph.Nodes.OfType<BlackoutNode>().FirstOrDefault();
                    if (bcNode != null)
                        return bcNode;

                    var newBcNode = InputManager.getInstance().CreateNode(graph.CreateNode(), BlackoutNode.BLACKOUT_TYPE);
                    graph.AddNode(newBcNode);
                    return newBcNode;

                case "Freeze":
                    var fNode = graph.Nodes.OfType<FreezeNode>().FirstOrDefault();
                    if (fNode != null)
                        return fNode;

                    var newFNode = InputManager.getInstance().CreateNode(graph.CreateNode(), FreezeNode.FREEZE_TYPE);
                    graph.AddNode(newFNode);
                    return newFNode;
            }

            // An unrecognized feature name yields null rather than an error.
            return null;
        }

        public string GetInputPortName(IGraphNode node, IInputElement element) {
            return "Enabled";
        }

        public string GetOutputPortName(IGraphNode node, IInputElement element) {
            return "Enabled";
        }

        /// <summary>
        /// All elements are YesNo; GetMin and GetMax supply the bounds false and true as boxed
        /// objects.
        /// </summary>
        public EWellKnownInputType GetAutoGraphIOType(IGraphNode node, IInputElement element) {
            return EWellKnownInputType.YesNo;
        }

        /// <summary>
        /// Null means no I/O types are supported beyond YesNo.
        /// </summary>
        public EWellKnownInputType[] GetAdditionallySupportedIOTypes(IGraphNode node, IInputElement element) {
            return null;
        }

        public object GetMin(IGraphNode node, IInputElement element) {
            return (false);
        }

        public object GetMax(IGraphNode node, IInputElement element) {
            return (true);
        }
    }
}
