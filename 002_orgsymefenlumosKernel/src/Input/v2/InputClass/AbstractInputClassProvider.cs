/*
 * Publishes the ports of one prototype graph node as flat lists of input elements, either once in
 * total or once per kernel item that the subclass returns from FetchKernelTypes. It also maps an
 * element back onto graph nodes. Element IDs are built from the provider ID, optionally the item
 * ID, and the port name. The lookups parse them again, taking the first part as the provider ID,
 * the second as the item ID and the last as the port name. Subclasses supply the item list and the
 * port types, and raise ClassChanged when their item list changes so the element lists can be
 * rebuilt.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using LumosLIB.Kernel;
using LumosLIB.Kernel.Log;
using LumosLIB.Tools;

namespace org.symefen.lumos.Kernel.Input.v2.InputClass
{
    public abstract class AbstractInputClassProvider<TNode, TType> : LumosRemoteObject, IKernelInputClassProvider
        where TNode : IWrapperGraphNode
        where TType : class
    {
        /// <summary>
        /// The prototype is only read for its port lists, its member input name and its Type; it is
        /// never added to a graph.
        /// </summary>
        private readonly TNode _prototype;

        /// <summary>
        /// Both fetchers must be set for per-item elements; if either is null, elements carry no
        /// item part in their ID and the category has no item level.
        /// </summary>
        private readonly Func<TType, String> _idFetcher;
        private readonly Func<TType, String> _nameFetcher;

        public String ID { get; private set; }

        public String DisplayName { get; private set; }

        protected AbstractInputClassProvider(String id, String displayName, TNode prototype, Func<TType, String> idFetcher, Func<TType, string> nameFetcher)
        {
            ID = id;
            DisplayName = displayName;
            _prototype = prototype;
            // Default ports are added to the prototype here so that the Inputs and Outputs read by
            // the element lists already include them; the cast goes through Object because TNode
            // is only constrained to an interface.
            if (prototype is AbstractNode)
                ((AbstractNode)(Object)prototype).AddDefaultPorts();
            _idFetcher = idFetcher;
            _nameFetcher = nameFetcher;
        }

        /// <summary>
        /// Builds one element per item and prototype input, skipping the member input that only
        /// selects which item a node stands for; for example, 3 items and a prototype with 2 other
        /// inputs give 6 elements.
        /// </summary>
        public IInputElement[] FlatSinkElements
        {
            get
            {
                var kernelTypes = FetchKernelTypes;
                var memberName = _prototype.MemberInputName;
                var resultList = new List<IInputElement>();
                // Generic case: one element per input with a two-part ID and a category without an
                // item level; the fetched items are not used.
                if (_idFetcher == null || _nameFetcher == null)
                {
                    foreach (var input in _prototype.Inputs)
                    {
                        if (input.Name == memberName)
                            continue;
                        var id = GenericInputClassInputElement.BuildID(ID, input.Name);
                        var elem = new GenericInputClassInputElement(id, input.Name, CreateCategoryFromItem(null));
                        resultList.Add(elem);
                    }
                }
                else
                {
                    foreach (var kernelType in kernelTypes.NullToEmpty())
                    {
                        foreach (var input in _prototype.Inputs)
                        {
                            if (input.Name == memberName)
                                continue;
                            var id = GenericInputClassInputElement.BuildID(ID, _idFetcher(kernelType), input.Name);
                            var elem = new GenericInputClassInputElement(id, input.Name, CreateCategoryFromItem(kernelType));
                            resultList.Add(elem);
                        }
                    }
                }
                return resultList.ToArray();
            }
        }

        /// <summary>
        /// Mirrors FlatSinkElements but walks the prototype outputs and skips none of them.
        /// </summary>
        public IInputElement[] FlatSourceElements
        {
            get
            {
                var kernelTypes = FetchKernelTypes;
                var resultList = new List<IInputElement>();

                if (_idFetcher == null || _nameFetcher == null)
                {
                    foreach (var input in _prototype.Outputs)
                    {
                        var id = GenericInputClassInputElement.BuildID(ID, input.Name);
                        var elem = new GenericInputClassInputElement(id, input.Name, CreateCategoryFromItem(null));
                        resultList.Add(elem);
                    }
                }
                else
                {
                    foreach (var kernelType in kernelTypes.NullToEmpty())
                    {
                        foreach (var input in _prototype.Outputs)
                        {
                            var id = GenericInputClassInputElement.BuildID(ID, _idFetcher(kernelType), input.Name);
                            var elem = new GenericInputClassInputElement(id, input.Name, CreateCategoryFromItem(kernelType));
                            resultList.Add(elem);
                        }
                    }
                }
                return resultList.ToArray();
            }
        }

        /// <summary>
        /// The category is DisplayName with the item name as its child level; a null item or a null
        /// name fetcher gives a single-level category, as used by the generic elements.
        /// </summary>
        protected virtual ParameterCategory CreateCategoryFromItem(TType list)
        {
            var listCategory = list == null || _nameFetcher == null ? null : new ParameterCategory(_nameFetcher(list));
            var category = new ParameterCategory(DisplayName, listCategory);
            return category;
        }

        protected abstract IEnumerable<TType> FetchKernelTypes { get; }

        /// <summary>
        /// The port name is the last ID part; null is returned unless the node has an input with
        /// that name, which is how the subclasses tell input elements from output elements.
        /// </summary>
        public String GetInputPortName(IGraphNode node, IInputElement element)
        {
            var portName = GenericInputClassInputElement.ParseIDs(element.ID).Last();
            if (node.Inputs.Select(c => c.Name).Contains(portName))
                return portName;
            return null;
        }

        public String GetOutputPortName(IGraphNode node, IInputElement element)
        {
            var portName = GenericInputClassInputElement.ParseIDs(element.ID).Last();
            if (node.Outputs.Select(c => c.Name).Contains(portName))
                return portName;
            return null;
        }

        public abstract EWellKnownInputType GetAutoGraphIOType(IGraphNode node, IInputElement element);

        public event EventHandler ClassChanged;

        protected virtual void OnClassChanged()
        {
            if (ClassChanged != null) ClassChanged(this, EventArgs.Empty);
        }

        /// <summary>
        /// Only the first ID part is compared, so any element whose ID starts with this provider's
        /// ID counts as its own.
        /// </summary>
        public bool IsInputElementFrom(String elementId)
        {
            var id = GenericInputClassInputElement.ParseIDs(elementId).First();
            return id == ID;
        }

        /// <summary>
        /// With no element, a fresh node of the prototype type is always created. With an element,
        /// an existing node for the same item is reused before a new one is made.
        /// </summary>
        public IGraphNode CreateAndAddGraphNode(IGraph graph, IInputElement element)
        {
            if (element == null)
            {
                var node = InputManager.getInstance().CreateNode(graph.CreateNode(), _prototype.Type);
                graph.AddNode(node);
                return node;
            }
            else
            {
                var itemId = GenericInputClassInputElement.ParseIDs(element.ID).ElementAt(1);

                var memberName = _prototype.MemberInputName;
                IGraphNode result;
                // Without a member input, any node of type TNode already in the graph is reused,
                // so there is at most one such node per graph; with one, a node matches only if
                // its member input value equals the item ID.
                if (memberName == null)
                    result = graph.Nodes.OfType<TNode>().FirstOrDefault();
                else
                    result = graph.Nodes.OfType<TNode>().FirstOrDefault(c => object.Equals(c.I(memberName, false)?.Value, itemId));            
                if (result != null)
                    return result;
                
                var newNode = (TNode)InputManager.getInstance().CreateNode(graph.CreateNode(), _prototype.Type);
                if (memberName != null)
                    newNode.I(memberName, false).Value = itemId;
                graph.AddNode(newNode);
                return newNode;
            }
        }

        public virtual EWellKnownInputType[] GetAdditionallySupportedIOTypes(IGraphNode node, IInputElement element)
        {
            // Null means no extra IO types beyond the auto type.
            return null;
        }

        /// <summary>
        /// BOOL ranges from false to true and DOUBLE from 0.0 to 1.0 (see GetMax); any other type
        /// returns null, meaning no bound.
        /// </summary>
        public virtual Object GetMin(IGraphNode node, IInputElement element)
        {
            switch(GetAutoGraphIOType(node, element))
            {
                case EWellKnownInputType.BOOL:
                    return false;
                case EWellKnownInputType.DOUBLE:
                    return 0.0;
            }
            return null;
        }

        public virtual Object GetMax(IGraphNode node, IInputElement element)
        {
            switch (GetAutoGraphIOType(node, element))
            {
                case EWellKnownInputType.BOOL:
                    return true;
                case EWellKnownInputType.DOUBLE:
                    return 1.0;
            }
            return null;
        }
    }
}
