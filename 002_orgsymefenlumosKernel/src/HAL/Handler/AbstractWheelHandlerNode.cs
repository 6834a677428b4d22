/*
 * Base class for DMX handler nodes that hold a wheel, meaning an ordered list of discrete items.
 * During XML parsing it turns each discrete range into an item through the subclass's ParseValue,
 * and it attaches nested child handlers, including at most one rotation handler. It keeps two
 * lists: the values from the device definition and the values from an item list the user has
 * chosen. The user list replaces the device values only when both lists are the same length. After
 * parsing, other wheel nodes that declare the same dependency mark this wheel as shared. When one
 * of them takes the wheel, it tells the others, and each of those resets to EmptyValue and
 * notifies its wheel parent.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Xml;
using org.symefen.lumos.Kernel.DeviceProperties;
using org.symefen.lumos.Kernel.DeviceProperties.Base;
using org.symefen.lumos.Kernel.DeviceProperties.SubProperties;
using org.symefen.lumos.Kernel.Exceptions;
using org.symefen.lumos.Kernel.HAL.Lists;
using org.symefen.lumos.Kernel.PropertyType;
using LumosLIB.Kernel.Log;
using LumosLIB.Tools;
using org.symefen.lumos;
using LumosLIB.Kernel;

namespace org.symefen.lumos.Kernel.HAL.Handler
{
    public abstract class AbstractWheelHandlerNode<TItem, TSubProp, TParentProp> : AbstractDMXHandlerNode, IWheelHandlerNode
        where TSubProp : IDeviceSubProperty
        where TItem : class
        where TParentProp : IDeviceProperty
    {
        private RotationHandlerNode _wheelrotationNode;
        /// <summary>
        /// Backs WheelIndex, which is used in ItemListNameAndIndex, in ToStringHook and in the
        /// RotationHandlerNode constructor.
        /// </summary>
        private readonly WriteOnce<int> _wheelIndex = new WriteOnce<int>("WheelIndex", true, 0);
        /// <summary>
        /// Items built from the device definition by CreateValueList and ParseValue.
        /// GetHALValueCount reports this count and uses it to filter the lists the user can pick.
        /// </summary>
        protected readonly List<TItem> HALValues = new List<TItem>();
        /// <summary>
        /// Items copied from the chosen user item list through the abstract SetValueList. They are
        /// exposed only while their count equals the HAL count.
        /// </summary>
        protected readonly List<TItem> UserValues = new List<TItem>();
        /// <summary>
        /// Holds a list chosen before IsInitialized is true. afterInitializeHandler applies it and
        /// then clears it.
        /// </summary>
        private IItemList _lazyLoadInitializeCache;
        /// <summary>
        /// ID of the user list this node is registered with and subscribed to. It is compared
        /// against incoming lists so the old list can be deregistered and unsubscribed.
        /// </summary>
        private string _userValueListId;
        private readonly WriteOnce<bool> _sharedWheel = new WriteOnce<bool>("SharedWheel", false, false);

        protected abstract ILumosLog Log { get; }
        protected abstract TItem EmptyValue { get; }
        protected abstract string ItemListName { get; }
        protected abstract bool ParseValue(DMXRangeWithDiscreteValue v, XmlNode ddfNode, ref int currentIndex);
        protected abstract void CreateValueList();
        protected abstract bool SetValueList(IEnumerable<TItem> values);
        protected abstract IDevicePropertyBase GetPropertyForNestedValueChangedEvent();
        protected abstract TItem handlePropValue(TItem item, HALHandleContext ctx, bool isNestedChange);
        public event EventHandler PossibleValuesChanged;

        protected AbstractWheelHandlerNode()
        {
            // -1 means no item is selected, so Value returns null.
            CurrentValueIndex = -1;
            DMXValueReSet += AbstractWheelHandlerNode_DMXValueReSet;
        }

        protected int CurrentValueIndex { get; set; }

        public int WheelIndex
        {
            get { return _wheelIndex.Value; }
            set { _wheelIndex.Value = value; }
        }

        public bool IsSharedWheel
        {
            get { return _sharedWheel.Value; }
        }

        /// <summary>
        /// For each dependency that is not owned, walks the whole nested handler tree of that
        /// dependency and yields every other wheel node that lists the same dependency. If
        /// isOwnedDependency is true, the sequence is empty.
        /// </summary>
        protected IEnumerable<IWheelHandlerNode> SharedWheelHandlerNodes
        {
            get
            {
                IEnumerable<string> dependencies = Dependencies;
                if (isOwnedDependency(dependencies)) yield break;
                foreach (string dep in dependencies)
                {
                    string dep1 = dep;
                    HandlerDependency depNode = getHandlerDependency(dep1);
                    var wheelNodes = depNode.HandlerNodes.Traverse(c => c.NestedHandlers).OfType<AbstractDMXHandlerNode>().Where(c => c.Dependencies.Contains(dep1))
                        .OfType<IWheelHandlerNode>();
                    foreach (IWheelHandlerNode c in wheelNodes)
                    {
                        if (c == this) continue;
                        yield return c; //Returning a wheel handler which is different from the current one
                    }
                }
            }
        }


        public TItem Value
        {
            // The index is bounds-checked against PossibleValues, which can switch between the HAL
            // and user lists. For example, with index 5 and only 4 possible values, the result is
            // null instead of an exception.
            get { return CurrentValueIndex < 0 ? null : PossibleValues.Count <= CurrentValueIndex ? null : PossibleValues[CurrentValueIndex]; }
        }

        protected RotationHandlerNode WheelrotationNode
        {
            get { return _wheelrotationNode; }
        }

        public IEnumerable<string> WheelRotationDependencies
        {
            get { return _wheelrotationNode != null ? _wheelrotationNode.Dependencies : null; }
        }

        public double? WheelRotationValue
        {
            // Null when there is no rotation node or it has no rotation value; otherwise its
            // Speed.
            get { return _wheelrotationNode == null || _wheelrotationNode.RotationValue == null ? (double?) null : _wheelrotationNode.RotationValue.Speed; }
        }

        public override void parseXmlNode(XmlNode ddfnode)
        {
            base.parseXmlNode(ddfnode);
            // A wheel needs at least one discrete range; without one, parsing fails.
            if (getPossibleValues(EHandlerValueType.ALL).Empty())
                throw XmlParseExceptionFactory.RangeStepMissing(ddfnode);
            // currentIndex is passed by ref to every ParseValue call, so a subclass can keep
            // numbering items across successive ranges.
            var currentIndex = 0;
            foreach (var v in this.getPossibleValues(EHandlerValueType.ALL))
            {
                var parsed = ParseValue(v, ddfnode, ref currentIndex);
                if (parsed == false)
                {
                    // An unparsed range is only logged at debug level; parsing carries on with the
                    // next range.
                    Log.Debug("Unknown XML Node found: " + ddfnode.GetSelfAndParentsString());
                }
            }

            foreach (var child in ddfnode.ChildNodes.GetChildNodes())
            {
                AbstractRangesHandlerNode nestedNode;
                switch (child.Name.ToLowerInvariant())
                {
                    // Both element names create the single RotationHandlerNode. A second rotation
                    // or rainbow element throws.
                    case "wheelrotation":
                    case "rainbow":
                        if (_wheelrotationNode != null)
                            throw XmlParseExceptionFactory.NodeAlreadyDefined("Wheelrotation", child);

                        nestedNode = _wheelrotationNode = new RotationHandlerNode(this, WheelIndex);
                        // Value changes of the rotation node are re-published as this node's
                        // current value for the same property.
                        _wheelrotationNode.DevicePropertyCurrentValueChanged += _wheelrotationNode_DevicePropertyCurrentValueChanged;
                        break;
                    default:
                        nestedNode = ParseChildNode(child);
                        break;
                }

                if (nestedNode != null)
                {
                    // The nested node is named and added to this node before it parses its own XML
                    // and is set as a helper handler.
                    nestedNode.HandlerName = child.Name.ToLowerInvariant();
                    AddNestedHandler(nestedNode);
                    nestedNode.parseXmlNode(child);
                    nestedNode.SetHelperHandler();
                }
            }
        }

        private void _wheelrotationNode_DevicePropertyCurrentValueChanged(object sender, CurrentValueChangedEventArgs e)
        {
            setCurrentValue(e.Property, e.NewCurrentValue);
        }

        /// <summary>
        /// Returns an empty list on every call, so this node contributes no property bags through
        /// this member.
        /// </summary>
        protected override List<PropertyDependencyBag> PropHandleProperties
        {
            get { return new List<PropertyDependencyBag>(); }
        }

        protected override PropertyHandlerWorker getPropertyWorker(IDeviceProperty prop)
        {
            // Only WheelRotationProperty gets a worker; every other property gets null.
            if (prop is WheelRotationProperty)
            {
                return handleWheelRotationValue;
            }
            return null;
        }

        private bool handleWheelRotationValue(HALHandleContext ctx)
        {
            if (_wheelrotationNode != null)
            {
                return _wheelrotationNode.handleNumericValue(ctx);
            }
            // Without a rotation node, the incoming value is recorded directly as a single item on
            // the context.
            ctx.AddHandleBag(CreateOneItem(ctx.Property, ctx.Value));
            return true;
        }

        protected override IPropertyType getPropTypeInstance(IDeviceProperty prop)
        {
            if (prop is WheelRotationProperty)
            {
                if (_wheelrotationNode != null)
                    return _wheelrotationNode.getTypeInstance<LumosDouble>();
                // Default type when no rotation node exists: a speed with bounds 0 and 5.
                return new SpeedType<LumosDouble>(0, 5);
            }
            return null;
        }

        protected override HALDevicePropertyMetadata getPropHalMetadata(IDeviceProperty prop)
        {
            if (prop is WheelRotationProperty)
            {
                if (_wheelrotationNode != null)
                    return _wheelrotationNode.getHalMetadata(prop);
            }
            return base.getPropHalMetadata(prop);
        }

        protected override List<DevicePropertyParameter> getPropParameters(IDevicePropertyBase prop)
        {
            var list = base.getPropParameters(prop);
            // For the parent property, adds a list-selection parameter. The choices are an empty
            // entry first, then every item list whose item type is TItem and whose item count
            // equals the HAL count. For example, an 8-item wheel offers only 8-item lists. The
            // rotation node's parameters are appended after it.
            if (prop is TParentProp && list != null)
            {
                list.Add(new DevicePropertyParameter(
                    ItemListNameAndIndex,
                    typeof(IDWrapper),
                    EGenericParameterOptions.SkipUnsetOption | EGenericParameterOptions.AllowPresetChanges | EGenericParameterOptions.IsDisplayedOnGUI, 
                    ItemListManager.getInstance().ItemLists.Where(c => c.ItemType == typeof(TItem) && c.Items.Count == GetHALValueCount()).Select(c=>new IDWrapper(c.ID, c.Name)).Prepend(IDWrapper.Empty).Cast<object>().ToArray()));
                if (_wheelrotationNode != null)
                {
                    List<DevicePropertyParameter> wheelrotationsettings = _wheelrotationNode.getParameters(prop);
                    list.AddRange(wheelrotationsettings.NullToEmpty());
                }
            }
            return list;
        }

        protected override object getPropParameter(DevicePropertyParameter parameter, IDevicePropertyBase prop)
        {
            var name = parameter.Name;
            if (name.Equals(ItemListNameAndIndex))
            {
                // Returns null when no list is chosen or the stored ID no longer resolves to a
                // list.
                if (_userValueListId != null)
                {
                    var list = ItemListManager.getInstance().GetItemListByID(_userValueListId);
                    if (list != null)
                        return new IDWrapper(_userValueListId, list.Name);
                }
                return null;
            }
            else
            {
                return base.getPropParameter(parameter, prop);
            }
        }

        protected override bool? setPropParameter(DevicePropertyParameter parameter, object value, IDevicePropertyBase prop)
        {
            if (parameter.Name.Equals(ItemListNameAndIndex))
            {
                // The looked-up list is handed to SetValueList, where null clears the user list.
                // PossibleValuesChanged fires only if SetValueList reports a change, but the
                // parameter always counts as handled.
                var v = (IDWrapper) value;
                IItemList list = ItemListManager.getInstance().GetItemListByID(v.ID);
                if (SetValueList(list))
                    OnPossibleValuesChanged();
                return true;
            }
            else
            {
                return base.setPropParameter(parameter, value, prop);
            }
        }

        /// <summary>
        /// Switches the user list. Before initialization it only caches the list and returns false.
        /// After that it deregisters and unsubscribes the previous list when a different list or
        /// null arrives. It then subscribes to and registers the new list, and copies its TItem
        /// items through the abstract overload, whose result is returned.
        /// </summary>
        private bool SetValueList(IItemList l)
        {
            if (IsInitialized == false)
            {
                _lazyLoadInitializeCache = l;
                return false;
            }
            // Re-selecting the list that is already active keeps its registration; only a change
            // of ID or a null list releases it.
            if (_userValueListId != null && (l == null || !_userValueListId.Equals(l.ID)))
            {
                ItemListManager.getInstance().deregisterListUser(_userValueListId, ((IGUIDevicePropertyBase)SingleHandleProperty).ID);
                var itemList = ItemListManager.getInstance().GetItemListByID(_userValueListId);
                if (itemList != null)
                {
                    itemList.ItemAdded -= UserValueList_ItemChanged;
                    itemList.ItemMoved -= UserValueList_ItemChanged;
                    itemList.ItemRemoved -= UserValueList_ItemChanged;
                }  
            }
            if (l != null)
            {
                // Handlers are removed before they are added, so setting the same list again does
                // not attach them twice.
                l.ItemAdded -= UserValueList_ItemChanged;
                l.ItemMoved -= UserValueList_ItemChanged;
                l.ItemRemoved -= UserValueList_ItemChanged;
                l.ItemAdded += UserValueList_ItemChanged;
                l.ItemMoved += UserValueList_ItemChanged;
                l.ItemRemoved += UserValueList_ItemChanged;
                ItemListManager.getInstance().registerListUser(l.ID, ((IGUIDevicePropertyBase)SingleHandleProperty).ID);
                _userValueListId = l.ID;
                return SetValueList(l.Items.OfType<TItem>());
            }
            else
            {
                _userValueListId = null;
                return SetValueList(Enumerable.Empty<TItem>());
            }
        }

        /// <summary>
        /// Events from a list that is no longer the active one make this node unsubscribe from it.
        /// Events from the active list reload UserValues.
        /// </summary>
        private void UserValueList_ItemChanged(object sender, ListChangedEventArgs e)
        {
            var list = sender as IItemList;
            if (list != null)
            {
                if (list.ID.Equals(_userValueListId))
                {
                    if (SetValueList(list.Items.OfType<TItem>()))
                        OnPossibleValuesChanged();
                }
                else
                {
                    list.ItemAdded -= UserValueList_ItemChanged;
                    list.ItemMoved -= UserValueList_ItemChanged;
                    list.ItemRemoved -= UserValueList_ItemChanged;
                }
            }
        }

        protected override void initializeHandler()
        {
            base.initializeHandler();
            // The subclass builds its value list here, after base initialization.
            CreateValueList();
        }

        protected override void afterInitializeHandler()
        {
            base.afterInitializeHandler();
            // A list chosen before initialization is applied now. PossibleValuesChanged is raised
            // whether or not such a list existed.
            if (_lazyLoadInitializeCache != null)
            {
                SetValueList(_lazyLoadInitializeCache);
                _lazyLoadInitializeCache = null;
            }
            OnPossibleValuesChanged();
        }

        protected override void parsingCompletedHandler()
        {
            base.parsingCompletedHandler();
            // Computed once after parsing, when every node's dependencies are known.
            _sharedWheel.Value = SharedWheelHandlerNodes.NotEmpty();
        }

        private void OnPossibleValuesChanged()
        {
            if (PossibleValuesChanged != null)
                PossibleValuesChanged(this, EventArgs.Empty);
        }

        protected IEnumerable<DMXRangeWithDiscreteValue> getPossibleValues(EHandlerValueType handlerType, string type, HALHandleContext ctx = null)
        {
            // A single type is wrapped in a one-element array; a null type stays null.
            return getPossibleValues(handlerType, type == null ? null : new[] { type }, ctx);
        }

        protected IEnumerable<DMXRangeWithDiscreteValue> getPossibleValues(EHandlerValueType handlerType, string[] types = null, HALHandleContext ctx = null)
        {
            return getNestedHandlerValues(this, handlerType, typeof(DMXRangeWithDiscreteValue), ctx, types).Cast<DMXRangeWithDiscreteValue>();
        }

        

        protected virtual string ItemListNameAndIndex
        {
            // Parameter name with a 1-based wheel number; for example, ItemListName "Wheel" with
            // WheelIndex 0 gives "Wheel 1".
            get { return ItemListName + " " + (WheelIndex + 1); }
        }

        /// <summary>
        /// Default: child elements other than rotation are ignored. A null result means no nested
        /// node is added.
        /// </summary>
        protected virtual AbstractRangesHandlerNode ParseChildNode(XmlNode child)
        {
            return null;
        }

        public virtual ReadOnlyCollection<TItem> PossibleValues
        {
            get
            {
                // The user list wins only when its length matches the HAL list. An empty or
                // mismatched user list falls back to the HAL values.
                if (UserValues.Count == HALValues.Count)
                    return UserValues.AsReadOnly();
                return HALValues.AsReadOnly();
            }
        }

        public virtual int GetHALValueCount()
        {
            return HALValues.Count;
        }

        protected override bool informNestedValueChanged(EValueChangeType change, HALHandleContext nestedContext)
        {

            // Reacts only when the RANGE or VALUE flag is set, and only while an item is selected.
            if ((change & EValueChangeType.RANGE) == EValueChangeType.RANGE ||
                (change & EValueChangeType.VALUE) == EValueChangeType.VALUE)
            {
                if (Value != null)
                {
                    // The first nested handler in order is skipped. The rest are searched for one
                    // holding the block at this node's DMXOffset. If one is found, the change is
                    // forwarded to it and false is returned. Otherwise the current item is
                    // re-evaluated through handlePropValue and recorded on a nested context.
                    var handlers = NestedHandlersOrdered.ToList();
                    if (handlers.Count > 0)
                        handlers.RemoveAt(0);
                    IPropertyHandlerNode nestedOffset = handlers.FirstOrDefault(c =>
                    {
                        return c.holdsBlock(DMXOffset.ToString(), false) == true;
                    });

                    if (nestedOffset == null)
                    {
                        IDevicePropertyBase prop = GetPropertyForNestedValueChangedEvent();
                        HALHandleContext ctx = nestedContext.CreateNestedContext(prop.RootDeviceProperty, Value, null, HandlerName);
                        // A null result from handlePropValue adds nothing, and the method falls
                        // through to return false.
                        TItem newItem = handlePropValue(Value, ctx, true);
                        if (newItem != null)
                        {
                            ctx.AddHandleBag(CreateOneItem(ctx.Property, newItem));
                            return true;
                        }
                    }
                    else
                    {
                        nestedOffset.informParentValueChanged(change, nestedContext);
                        return false;
                    }
                }
            }
            return false;
        }

        protected override string ToStringHook()
        {
            return " " + WheelIndex;
        }

        /// <summary>
        /// Tells every other wheel node sharing a dependency that this node has just used the
        /// wheel; it does nothing for an unshared wheel.
        /// </summary>
        protected void informSharedWheelsOnChange(HALHandleContext ctx)
        {
            if (IsSharedWheel)
            {
                foreach (IWheelHandlerNode shared in SharedWheelHandlerNodes)
                {
                    shared.informWheelUsedByOtherHandler(this, ctx);
                }
            }
        }

        private void AbstractWheelHandlerNode_DMXValueReSet(object sender, DMXValueChangedEventArgs e)
        {
            // On a DMX reset, only a shared wheel reports its current item to a wheel parent.
            if (!IsSharedWheel) return;
            IWheelHandlerParentNode parent = ParentHandler as IWheelHandlerParentNode;

            if (parent != null)
                parent.informWheelChanged(this, Value, e.Context);
        }

        /// <summary>
        /// Called when another node on a shared wheel takes it over. The wheel parent is told with
        /// a null item, and this node's property is set to EmptyValue.
        /// </summary>
        public void informWheelUsedByOtherHandler(IWheelHandlerNode source, HALHandleContext ctx)
        {
            IWheelHandlerParentNode wheelparent = ParentHandler as IWheelHandlerParentNode;

            if (wheelparent != null)
                wheelparent.informWheelChanged(this, null, ctx);
            IDevicePropertyBase prop = GetPropertyForNestedValueChangedEvent();
            setCurrentValue(prop, EmptyValue);
        }
    }
}
