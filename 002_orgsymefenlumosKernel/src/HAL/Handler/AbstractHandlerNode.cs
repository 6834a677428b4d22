/*
 * Builds and runs a tree of property handlers. Each node parses its XML element into nested
 * handler nodes and handler values. Device-property operations go to this node's own worker, found
 * by property ID, and otherwise to its nested handlers in order, where the first non-null answer
 * wins. handleValue runs a worker or the first nested handler that succeeds, then
 * ProcessContextAfterHandle writes the context's bags into the current-value caches and records
 * the newest context for each dependency. The lifecycle calls parseXmlNode, parsingCompleted,
 * enableHandleProperty, initialize and shutdown each pass down the tree, and subclasses choose
 * whether nested nodes run before or after their own hook. Dependency blocking goes through
 * HandlerDependency objects that setHandlerDependency spreads to the whole subtree, and
 * dependencies this node owns skip that step.
 */
#region Using Directives

using System;
using System.Collections.Generic;
using System.Xml;
using org.symefen.lumos.Kernel.DeviceProperties;
using org.symefen.lumos.Kernel.Devices;
using org.symefen.lumos.Kernel.PropertyType;
using LumosLIB.Kernel.Log;
using System.Collections.ObjectModel;
using org.symefen.lumos.Kernel.PropertyValue;
using LumosLIB.Tools;
using System.Globalization;
using System.Linq;
using org.symefen.lumos.Kernel.DeviceProperties.Base;
using org.symefen.lumos.Kernel.Exceptions;
using org.symefen.lumos.Kernel.Resource;

#endregion

namespace org.symefen.lumos.Kernel.HAL.Handler
{
	/// <summary>
	/// An AbstractHandlerNode is a concrete Handler implementation.
	/// Each Handler Node represents one DDF Handler.
	/// </summary>
	public abstract class AbstractHandlerNode : IPropertyHandlerNode, IDisposable
	{
		private static readonly ILumosLog log = LumosLogger.getInstance(typeof(AbstractHandlerNode));


		/// <summary>
		/// Chooses whether the nested handlers run parsingCompleted, initialize or shutdown before
		/// or after this node's own hook. NEVER matches neither branch, so the nested nodes are
		/// skipped entirely.
		/// </summary>
		protected enum ENestedHandlerUsage
		{
			BEFORE,
			AFTER,
			NEVER
		}

		#region Constructor

		protected AbstractHandlerNode()
		{
			IsInitialized = false;
		}

		#endregion

		#region nested Context

		/// <summary>
		/// Newest timestamp among all contexts passed to setLastHandleContext. Through
		/// LastHandleTimestamp it puts the most recently handled nested handlers first in
		/// NestedHandlersOrdered.
		/// </summary>
		private HALTimestamp _lastHandleTimestamp;

		public HALTimestamp LastHandleTimestamp
		{
			get { return _lastHandleTimestamp; }
		}

		/// <summary>
		/// Maps each dependency name to the newest HALHandleContext recorded for it. The dictionary
		/// itself serves as the lock for both reads and writes.
		/// </summary>
		private readonly Dictionary<string, HALHandleContext> lastHandleContexts = new Dictionary<string, HALHandleContext>();

		/// <summary>
		/// A dependency's entry is replaced only when none exists yet or when the stored timestamp
		/// is older. Lifted nullable comparison is false if either side is null, so a context with
		/// a null timestamp only fills empty slots. Example: stored 5 and new 7 replaces it, while
		/// stored 5 and new 3 keeps 5.
		/// </summary>
		private void setLastHandleContext(IEnumerable<string> dependencies, HALHandleContext ctx)
		{
			lock(lastHandleContexts)
			{
				HALHandleContext lastCtx;
				foreach(string dep in dependencies)
				{
					//no value set or the new ts is newer than the last one for this dependency
					if (!lastHandleContexts.TryGetValue(dep, out lastCtx) 
                        || lastCtx.Timestamp < ctx.Timestamp) {
						lastHandleContexts[dep] = ctx;
					}
				}

				// The lifted comparison is false when ctx.Timestamp is null, so .Value is only
				// read when a timestamp exists.
				if (ctx.Timestamp > _lastHandleTimestamp)
					_lastHandleTimestamp = ctx.Timestamp.Value;
					
			}
		}
		
		/// <summary>
		/// Looks in this node's own map first. A helper handler then falls back to the chain of
		/// AbstractHandlerNode parents, taking each parent's lock while still holding its own.
		/// Returns null when nothing is found.
		/// </summary>
		public virtual HALHandleContext getLastHandleContext(string dependency)
		{
			lock(lastHandleContexts)
			{
				HALHandleContext ctx;
				if (lastHandleContexts.TryGetValue(dependency, out ctx))
					return ctx;
				
				if (IsHelperHandler) {
					var nestedParent = ParentHandler as AbstractHandlerNode;
					if (nestedParent != null) {
						ctx = nestedParent.getLastHandleContext(dependency);
						if (ctx != null)
							return ctx;
					}
				}

				return null;
			}
		}

		/// <summary>
		/// Walks getDependencies in order and returns the first dependency that has a recorded
		/// context, or null if none does.
		/// </summary>
		protected HALHandleContext getLastHandleContext()
		{
			return getDependencies().Select(getLastHandleContext).FirstOrDefault(c => c!=null);
		}

		#endregion

		#region Handler Name

		private readonly WriteOnce<string> handlerName = new WriteOnce<string>("HandlerName");

		public virtual string HandlerName
		{
			get { return handlerName.Value; }
			set { handlerName.Value = value; }
		}
		public string HandlerDisplayName { get; set; }

		#endregion

		#region HasNestedHandler

		public virtual bool IsNestedHandler
		{
			get { return ParentHandler != null; }
		}

		public virtual bool IsHelperHandler
		{
			get { return helperHandler.Value; }
			protected set { helperHandler.Value = value; }
		}

		#endregion

		#region nested Handling

		#region nested value changed

		/// <summary>
		/// Base version reacts to nothing and reports false.
		/// </summary>
		public virtual bool informParentValueChanged(EValueChangeType change, HALHandleContext parentContext)
		{
			return false;
		}

		/// <summary>
		/// Returns SingleHandleProperty when the request is for this node and one exists. Otherwise
		/// the request climbs the parent chain, and the root throws when nothing matches.
		/// </summary>
		public virtual IDevicePropertyBase getNestedProperty(HALHandleContext parentContext,
			IPropertyHandlerNode nestedHandler)
		{
			if (nestedHandler == this && SingleHandleProperty != null)
				return SingleHandleProperty;
			else if (ParentHandler != null)
				return ParentHandler.getNestedProperty(parentContext, nestedHandler);
			else
				throw new InvalidOperationException("Unable to find Property for Handler: " + nestedHandler.ToString());
		}

		/// <summary>
		/// Called from ProcessContextAfterHandle when only other handlers' bags were found.
		/// Returning true asks for another pass over newly added bags.
		/// </summary>
		protected virtual bool informNestedValueChanged(EValueChangeType change, HALHandleContext nestedContext)
		{
			return false;
		}

		#endregion

		#region managing nested handlers

		/// <summary>
		/// Direct children, in the order they were added. Dispatch methods walk this order, and it
		/// serves as the lock for structural reads.
		/// </summary>
		private readonly List<IPropertyHandlerNode> nestedHandlers = new List<IPropertyHandlerNode>();

		public ReadOnlyCollection<IPropertyHandlerNode> NestedHandlers
		{
			get { return nestedHandlers.AsReadOnly(); }
		}
		
		/// <summary>
		/// Most recently handled first. Ties, including handlers never handled, are broken by
		/// ascending HandlerName.
		/// </summary>
		protected IEnumerable<IPropertyHandlerNode> NestedHandlersOrdered {
			get {
				return nestedHandlers
					.OrderByDescending(c => c.LastHandleTimestamp)
					.ThenBy(c => c.HandlerName);
			}
		}

		#endregion

		#region HandlerValues
		/// <summary>
		/// Values parsed from child XML elements that are not handlers, added only through
		/// AddHandlerValue.
		/// </summary>
		private readonly List<AbstractValue> handlerValues = new List<AbstractValue>();

		protected ReadOnlyCollection<AbstractValue> HandlerValues
		{
			get { return handlerValues.AsReadOnly(); }
		}

		/// <summary>
		/// Tests if this handler or if one of its nested handlers has HandlerValues matching the submitted criteria
		/// </summary>
		/// <param name="type">The criteria for the choice of values</param>
		/// <param name="classType">The criteria for the type</param>
		/// <returns>true if one of the requested values exists</returns>
		public bool HasHandlerValues(EHandlerValueType type, Type classType)
		{
			return HasHandlerValues(type, classType, null);
		}
		/// <summary>
		/// Tests if this handler or if one of its nested handlers has HandlerValues matching the submitted criteria
		/// </summary>
		/// <param name="type">The criteria for the choice of values</param>
		/// <param name="classType">The criteria for the type</param>
		/// <param name="valueTypes">The criteria for the ddf values</param>
		/// <returns>true if one of the requested values exists</returns>
		public bool HasHandlerValues(EHandlerValueType type, Type classType, string[] valueTypes)
		{
			// Filters a copy of this node's own HandlerValues by class type and DDF value types.
			// The type argument takes no part in the filter.
			List<AbstractValue> l = new List<AbstractValue>(HandlerValues);
			FilterOutput(l, classType, valueTypes);
			return l.Count > 0;
		}
		
		/// <summary>
		/// Returns all handler values defined for this handler and all its subhandlers
		/// </summary>
		/// <param name="nestedHandler">Self</param>
		/// <param name="handlerType">type of criteria for retrieving HandlerValues</param>
		/// <param name="classType">classType of HandlerValues</param>
		/// <param name="ctx">The context</param>
		/// <returns>a list contianing all matching handler values</returns>
		public IList<AbstractValue> getNestedHandlerValues(IPropertyHandlerNode nestedHandler, EHandlerValueType handlerType, Type classType, HALHandleContext ctx = null)
		{
			return getNestedHandlerValues(nestedHandler, handlerType, classType, ctx, (string[])null);
		}
		/// <summary>
		/// Returns all handler values defined for this handler and all its subhandlers
		/// </summary>
		/// <param name="nestedHandler">Self</param>
		/// <param name="handlerType">type of criteria for retrieving HandlerValues</param>
		/// <param name="classType">classType of HandlerValues</param>
		/// <param name="ctx">The context</param>
		/// <param name="valueType">type of criteria for retrieving HandlerValues</param>
		/// <returns>a list contianing all matching handler values</returns>
		public IList<AbstractValue> getNestedHandlerValues(IPropertyHandlerNode nestedHandler, EHandlerValueType handlerType, Type classType, HALHandleContext ctx, string valueType)
		{
			return getNestedHandlerValues(nestedHandler, handlerType, classType, ctx, valueType != null ? new string[] { valueType } : null);
		}
		/// <summary>
		/// Returns all handler values defined for this handler and all its subhandlers
		/// </summary>
		/// <param name="nestedHandler">Self</param>
		/// <param name="handlerType">type of criteria for retrieving HandlerValues</param>
		/// <param name="classType">classType of HandlerValues</param>
		/// <param name="ctx">The context</param>
		/// <param name="valueTypes">types of criteria for retrieving HandlerValues</param>
		/// <returns>a list contianing all matching handler values</returns>
		public IList<AbstractValue> getNestedHandlerValues(IPropertyHandlerNode nestedHandler, EHandlerValueType handlerType, Type classType, HALHandleContext ctx, params string[] valueTypes)
		{
			// Request on behalf of this node: the parent's answer for this node is preferred when
			// it is non-empty, otherwise this node's own filtered values are returned.
			if (nestedHandler == this) {
				if (ParentHandler!=null) {
					IList<AbstractValue> lb = ParentHandler.getNestedHandlerValues(this, handlerType, classType, ctx, valueTypes);
					if (lb.NotEmpty())
						return lb;
				}
				var l = new List<AbstractValue>(HandlerValues);
				FilterOutput(l, classType, valueTypes);
				return l;

			} else if (nestedHandler.ParentHandler == this || nestedHandler.ParentHandler == ParentHandler) {
				switch (handlerType) {
					case EHandlerValueType.ALL:
						List<AbstractValue> l = new List<AbstractValue>();
						foreach (AbstractValue val in HandlerValues) {
							List<AbstractValue> vals = val.getAllSubValues(nestedHandler.HandlerName);
							if (vals!=null) l.AddRange(vals);
						}
						FilterOutput(l, classType, valueTypes);
						return l;
					case EHandlerValueType.POSSIBLE:
						return getPossibleNestedHandlerValues(nestedHandler, classType, ctx, valueTypes);
				}
			}
			throw new InvalidOperationException("Invalid nested Handler!");
		}

		/// <summary>
		/// Base version treats POSSIBLE the same as ALL.
		/// </summary>
		protected virtual IList<AbstractValue> getPossibleNestedHandlerValues(IPropertyHandlerNode nestedHandler, Type classType, HALHandleContext ctx, params string[] valueTypes)
		{
			return getNestedHandlerValues(nestedHandler, EHandlerValueType.ALL, classType, ctx, valueTypes);
		}

		/// <summary>
		/// Removes entries in place, walking backwards so that RemoveAt never shifts an element not
		/// yet visited. A value stays when classType is null or its runtime type inherits
		/// classType, and when valueTypes is null or empty or any entry equals val.Type ignoring
		/// case. Example: with {"range","step"}, a value of Type "Range" is kept.
		/// </summary>
		protected void FilterOutput(IList<AbstractValue> list, Type classType, string[] valueTypes)
		{
			for (int i = list.Count - 1; i >= 0; i--) {
				var val = list[i];
				
				//filter the type
				bool b = classType == null || val.GetType().inherritsType(classType);
				if (b) {
					
					//filter the ddf type
					b = valueTypes == null || valueTypes.Length == 0;
					for (int j = 0; !b && j < valueTypes.Length; j++)
						b |= valueTypes[j].EqualsIgnoreCase(val.Type);
					
					if (!b)
						list.RemoveAt(i);
				}
				else {
					list.RemoveAt(i);
				}
			}
		}
		
		/// <summary>
		/// A value with no handler name is accepted, as is one whose handler name matches
		/// HandlerName by EqualsIgnoreCase. Any other name throws ArgumentException and nothing is
		/// added.
		/// </summary>
		protected void AddHandlerValue(AbstractValue value)
		{
			lock(handlerValues) {
				if (value.Handler == null || value.Handler.EqualsIgnoreCase(HandlerName, true))
					handlerValues.Add(value);
				else
					throw new ArgumentException("Value has wrong handler assigned: " + value.Handler + ", Required: " + HandlerName, "value");
			}
		}

		#endregion

		#region helperHandler handling

		/// <summary>
		/// Defaults to false and can be set only by subclasses, through the protected setter of
		/// IsHelperHandler.
		/// </summary>
		private readonly WriteOnce<bool> helperHandler = new WriteOnce<bool>("HelperHandler", false);
		
		#endregion
		
		#region ParentHandler

		public IPropertyHandlerNode ParentHandler { get; set; }
		
		/// <summary>
		/// Follows ParentHandler links up to the node without a parent.
		/// </summary>
		public IPropertyHandlerNode RootHandler {
			get {
				if (ParentHandler == null)
					return this;
				return ParentHandler.RootHandler;
			}
		}
		
		/// <summary>
		/// A duplicate is rejected with false. On success the child is re-parented and its
		/// value-change events are forwarded. The informBlock cache is cleared because its answers
		/// depend on the set of nested handlers.
		/// </summary>
		public virtual bool AddNestedHandler(IPropertyHandlerNode nestedHandler)
		{
			lock (nestedHandlers)
			{
				if (!nestedHandlers.Contains(nestedHandler))
				{
					nestedHandlers.Add(nestedHandler);
					nestedHandler.ParentHandler = this;
					nestedHandler.DevicePropertyCurrentValueChanged += NestedHandler_DevicePropertyCurrentValueChanged;
					_informBlockRequestedCache.Clear();
					return true;
				}
				return false;
			}
		}

		/// <summary>
		/// Re-raises the child's event with the child's original sender and args. Subscribers
		/// higher up therefore see which node actually changed.
		/// </summary>
		private void NestedHandler_DevicePropertyCurrentValueChanged(object sender, CurrentValueChangedEventArgs e)
		{
			if(DevicePropertyCurrentValueChanged != null) 
				DevicePropertyCurrentValueChanged(sender, e);
		}

		public virtual string RequiredParentHandler { get { return null; } }

		#endregion

		#region ParentBeam

		private readonly WriteOnce<IDeviceBeam> parentBeam = new WriteOnce<IDeviceBeam>("ParentBeam");

		/// <summary>
		/// Any nested node reads the beam through its parent, so in practice only the root's stored
		/// beam is returned. The setter still stores the value locally.
		/// </summary>
		public virtual IDeviceBeam ParentBeam
		{
			get {
				if (ParentHandler != null) return ParentHandler.ParentBeam; 
				return parentBeam.Value; 
			}
			set { parentBeam.Value = value; }
		}

		/// <summary>
		/// The base setter stores nothing on this node and only pushes the value down to every
		/// nested handler. The getter simply returns ParentBeam.
		/// </summary>
		public virtual IDeviceBeam ParentBeamForOutput {
			get { return ParentBeam; }
			set {
				lock(nestedHandlers) {
					nestedHandlers.ForEach(c => c.ParentBeamForOutput = value);
				}
			}
		}

		#endregion

		#region value handling

		/// <summary>
		/// Property ID to worker, filled by registerProperty. An entry here is what makes this
		/// node, and not its children, answer for a property in every dispatch method.
		/// </summary>
		private readonly Dictionary<string, PropertyHandlerWorker> propertyWorkers = new Dictionary<string, PropertyHandlerWorker>();

		/// <summary>
		/// Handles value
		/// </summary>
		/// <param name="ctx">Value Context</param>
		/// <returns>true, if handling was successful (e.g all required nums were found)</returns>
		public bool handleValue(HALHandleContext ctx)
		{
			log.Debug("{4}: Handeling Property: {0}, Device: {1}, Value: {2}, {3}", ctx.Property.Name, ctx.Property.ParentDevice.Name, ctx.Value, ctx.Timestamp, HandlerName);
			bool result = false;
			
			PropertyHandlerWorker worker;

			// This node's own worker takes precedence. Without one, nested handlers are tried in
			// insertion order and the first that returns true stops the search.
			if (propertyWorkers.TryGetValue(ctx.Property.ID, out worker)) {
				result = worker(ctx);
			} else {
				foreach (IPropertyHandlerNode c in NestedHandlers) {
					result = c.handleValue(ctx);
					if (result) {
						break;
					}
				}
			}

			// Only successful handling updates the current values and the last handle contexts.
			if (result) ProcessContextAfterHandle(ctx);

			return result;
		}
		
		/// <summary>
		/// Pass one analyzes every bag from index 0. A pass that finds any bag records ctx for the
		/// dependencies of the bags analyzed, using the single bag's own list when only one is new.
		/// When only other handlers' bags were seen, informNestedValueChanged may request another
		/// pass. In that case the start index moves to the old bag count and the list is fetched
		/// again, so only the appended bags are analyzed. Example: with 2 bags and the hook
		/// returning true, the next pass starts at index 2.
		/// </summary>
		protected void ProcessContextAfterHandle(HALHandleContext ctx)
		{
			bool nestLoopNeeded = true;
			
			int nestedIndex = 0;
			var list = ctx.Bags(true);
			var processed = list.Select(c => c.HandlerName).ToHashSet();

			int countInfinityLoop = 0;
			
			// Stops when no pass is requested or no new bags appeared since the last pass.
			while (nestLoopNeeded && nestedIndex < list.Count) {
				nestLoopNeeded = false;
				
				bool ownChanged, nestedChanged;
				AnalyzeList(list, nestedIndex, processed, out ownChanged, out nestedChanged);
				
				if (ownChanged || nestedChanged){
					IEnumerable<string> dependencies = null;
					if (nestedIndex == list.Count - 1)
						dependencies = list[nestedIndex].Dependencys;
					else {
						HashSet<string> allDeps = new HashSet<string>();
						for (int i = nestedIndex; i < list.Count; i++) {
							allDeps.AddRange(list[i].Dependencys);
						}
						dependencies = allDeps;
					}
					if (dependencies != null)
						setLastHandleContext(dependencies, ctx);
				}
				
				if (nestedChanged && !ownChanged) {
					nestLoopNeeded = informNestedValueChanged(EValueChangeType.VALUE, ctx);
				}

				if (nestLoopNeeded) {
					nestedIndex = list.Count;
					list = ctx.Bags(true);
				}

				// The counter rises once per pass, so the method returns with a fatal log after
				// the 11th pass even if more bags keep appearing.
				if(++countInfinityLoop > 10)
				{
					log.Fatal("Something is wrong here! Maybe an endless loop!");
					return;
				}
			}
		}
		
		/// <summary>
		/// A bag carrying this node's HandlerName, compared case-sensitively, is written through
		/// setCurrentValue and sets ownChanged. Any other bag sets nestedChanged. Both flags mean a
		/// bag was found, not that a value differs.
		/// </summary>
		private void AnalyzeList(IList<PropertyValueHandleBag> list, int startIndex, HashSet<string> processed, out bool ownChanged, out bool nestedChanged)
		{
			ownChanged = false;
			nestedChanged = false;
			
			for (int i=startIndex; i<list.Count;i++) {
				PropertyValueHandleBag val = (PropertyValueHandleBag)list[i];
				processed.Add(val.HandlerName);
				if (HandlerName.Equals(val.HandlerName)) {
					setCurrentValue(val.Property, val.Value);
					ownChanged = true;
				} else {
					nestedChanged = true;
				}
			}
		}

		#endregion

		#region Check can handle value

		/// <summary>
		/// True when this node has a worker for the property or any nested handler can handle it,
		/// searched recursively.
		/// </summary>
		public bool canHandleValue(IPropertyValue val)
		{
			if (propertyWorkers.ContainsKey(val.Property.ID)) return true;
			else return NestedHandlers.Any(n => n.canHandleValue(val));
		}

		#endregion

		#region parse XML file

		/// <summary>
		/// Returns list of all illegal attributes for this handler.
		/// </summary>
		protected virtual IEnumerable<string> IllegalAttributes
		{
			get
			{
				// The default forbids every generic, value-range and discrete-value DMX range
				// attribute. A subclass can override this list to allow some of them.
				return GenericDMXRange.GenericAttributes.Concat(DMXRangeWithValueRange.ValueRangeAttributes).Concat(DMXRangeWithDiscreteValue.DiscreteValueAttributes);
			}
		}

		public virtual void parseXmlNode(XmlNode ddfnode)
		{
			// NullToEmpty means an override that returns null forbids nothing.
			List<string> llist = IllegalAttributes.NullToEmpty().ToList();
			
			// Attribute names are compared ignoring case, and the first forbidden one aborts
			// parsing with an exception.
			foreach (XmlAttribute xatt in ddfnode.Attributes) {
				if (llist.ContainsIgnoreCase(xatt.Name))
					throw org.symefen.lumos.Kernel.Exceptions.XmlParseExceptionFactory.InvalidAttribute(xatt.Name, ddfnode);
			}
			
			// The raw defaultval string is always kept. DefaultVal is set only when the string
			// parses as a double under the invariant culture, so "0.5" becomes 0.5 whatever the
			// machine locale.
			string defVal = ddfnode.GetAttributeIgnoreCase("defaultval");
			DefaultValString = defVal;
			if (!string.IsNullOrEmpty(defVal))
			{
				try
				{
					double d = Convert.ToDouble(defVal, CultureInfo.InvariantCulture);
					DefaultVal = d;
				}
				catch (Exception ex)
				{
					// A parse failure leaves DefaultVal unset and only logs a warning when the
					// subclass expects a numeric default.
					if (IsDoubleDefaultVal)
						log.Warn("Error while parsing the \"defaultval\" Attribute in Node {0}!", ex, ddfnode.Name);
				}
			}

			// Each child node becomes a nested handler when the factory knows its element name.
			// Otherwise it is offered to the value factory.
			foreach (XmlNode childnode in ddfnode.ChildNodes.GetChildNodes()) {
				var handler = TryParseXMLNodeToHandler(childnode);
				if (handler == null)
					TryParseXMLNodeToValue(childnode);
			}
		}

		/// <summary>
		/// ParentBeam is assigned before parseXmlNode so the new handler and its own children can
		/// see the beam while parsing. With addToNestedHandler false, the handler is parsed but
		/// left unattached.
		/// </summary>
		protected IPropertyHandlerNode TryParseXMLNodeToHandler(XmlNode n, bool addToNestedHandler = true)
		{
			if (HandlerFactory.getInstance().hasHandlerInstance(n.Name))
			{
				IPropertyHandlerNode t = HandlerFactory.getInstance().getHandlerInstance(n.Name);
				t.ParentBeam = ParentBeam;
				t.parseXmlNode(n);
                if(addToNestedHandler)
                   AddNestedHandler(t);
				return t;
			} else {
				return null;
			}
		}

		/// <summary>
		/// The value factory may return null, which is neither added nor treated as an error.
		/// </summary>
		protected AbstractValue TryParseXMLNodeToValue(XmlNode n, bool addToHandlerValues = true)
		{
			AbstractValue val = ValueFactory.getInstance().getValueInstance(n);
            if (val!=null && addToHandlerValues)
				AddHandlerValue(val);
			return val;
		}

		#endregion

		#region Parsing Completed

		/// <summary>
		/// Guards parsingCompleted. It is set only after the nested nodes and the hook have run.
		/// </summary>
		private bool _parsingCompleted;

		/// <summary>
		/// Runs at most once per node. The nested nodes run before or after parsingCompletedHandler
		/// according to InitializeNested, the same setting initialize uses.
		/// </summary>
		public void parsingCompleted() 
		{
			if (_parsingCompleted) return;
			
			if (InitializeNested == ENestedHandlerUsage.BEFORE) {
				foreach (IPropertyHandlerNode c in NestedHandlers) c.parsingCompleted();
			}
			
			parsingCompletedHandler();

			if (InitializeNested == ENestedHandlerUsage.AFTER) {
				foreach (IPropertyHandlerNode c in NestedHandlers) c.parsingCompleted();
			}
			
			_parsingCompleted = true;
		}

		protected virtual void parsingCompletedHandler()
		{
		}
		
		#endregion

		#region Handle property initialization & get workers

		/// <summary>
		/// Returns the List of PropertyValueOutputBags which lists all properties handled by this handler (no optional properties)
		/// </summary>
		public List<PropertyDependencyBag> HandleProperties
		{
			// Throws until ParentBeam is set. Nested lists are merged into the very list
			// PropHandleProperties returned, so shared properties gain the nested dependencies
			// instead of being listed twice.
			get {
				if (ParentBeam == null)
					throw new InvalidOperationException("ParentBeam has not been set yet!");
				
				List<PropertyDependencyBag> lpd = PropHandleProperties;
				foreach (IPropertyHandlerNode ahn in NestedHandlers)
					MergeLists(lpd, ahn.HandleProperties);
				return lpd;
			}
		}

		/// <summary>
		/// Dependency names that the parameterless getLastHandleContext searches, in order.
		/// </summary>
		protected abstract IEnumerable<string> getDependencies();
		
		/// <summary>
		/// Gets or sets the default value.
		/// </summary>
		/// <value>The default value.</value>
		protected double? DefaultVal { get; private set; }
		/// <summary>
		/// Raw defaultval attribute text, kept even when it does not parse as a number.
		/// </summary>
		protected string DefaultValString { get; private set; }
		/// <summary>
		/// When false, a non-numeric defaultval is accepted silently.
		/// </summary>
		protected virtual bool IsDoubleDefaultVal { get { return true; } }

		/// <summary>
		/// Returns the List of PropertyValueOutputBags which lists all optional properties handled by this handler
		/// </summary>
		public List<PropertyDependencyBag> OptionalHandleProperties
		{
			// Same merge as HandleProperties, applied to the optional property lists.
			get {
				if(ParentBeam == null)
					throw new InvalidOperationException("ParentBeam has not been set yet!");
				
				List<PropertyDependencyBag> lpd = OptionalPropHandleProperties;
				foreach (IPropertyHandlerNode ahn in NestedHandlers)
					MergeLists(lpd, ahn.OptionalHandleProperties);
				return lpd;
			}
		}

		protected abstract IDeviceProperty SingleHandleProperty { get; }
		
		protected abstract List<PropertyDependencyBag> PropHandleProperties { get; }

		protected virtual List<PropertyDependencyBag> OptionalPropHandleProperties {
			get { return new List<PropertyDependencyBag>(); }
		}

		/// <summary>
		/// Offers the property to this node and to the whole subtree. Each node accepts or declines
		/// through getPropertyWorker, so several nodes can register the same property, and dispatch
		/// then stops at the highest one.
		/// </summary>
		public void enableHandleProperty(IDeviceProperty prop)
		{
			registerProperty(prop);

			foreach (IPropertyHandlerNode node in NestedHandlers)
				node.enableHandleProperty(prop);
		}

		public void enableHandleOptionalProperty(IDeviceProperty prop)
		{
			registerProperty(prop);

			foreach (IPropertyHandlerNode node in NestedHandlers)
				node.enableHandleOptionalProperty(prop);
		}
		
		/// <summary>
		/// A null worker means this node does not handle the property. Registering the same ID
		/// again replaces the earlier worker.
		/// </summary>
		private void registerProperty(IDeviceProperty prop)
		{
			PropertyHandlerWorker worker = getPropertyWorker(prop);

			if (worker != null)
				propertyWorkers[prop.ID] = worker;
		}
		
		protected abstract PropertyHandlerWorker getPropertyWorker(IDeviceProperty prop);

		#endregion

		#region Get Type
		
		/// <summary>
		/// Follows the file's dispatch rule: this node's implementation if it owns a worker for the
		/// property, otherwise the first non-null answer from the nested handlers in order,
		/// otherwise null.
		/// </summary>
		public IPropertyType getTypeInstance(IDeviceProperty prop)
		{
			if (propertyWorkers.ContainsKey(prop.ID)) return getPropTypeInstance(prop);
			else {
				foreach (IPropertyHandlerNode node in NestedHandlers) {
					IPropertyType type = node.getTypeInstance(prop);
					if (type != null) return type;
				}
				return null;
			}
		}
		
		protected abstract IPropertyType getPropTypeInstance(IDeviceProperty prop);

		#endregion
		
		#region parameter handling

		public List<DevicePropertyParameter> getParameters(IDevicePropertyBase prop)
		{
			if (propertyWorkers.ContainsKey(prop.ID)) return getPropParameters(prop);
			else {
				foreach (IPropertyHandlerNode node in NestedHandlers) {
					List<DevicePropertyParameter> parameters = node.getParameters(prop);
					if (parameters != null) return parameters;
				}
				return null;
			}
		}
		
		/// <summary>
		/// The list this base version returns is never null. For a property this node owns,
		/// getParameters therefore stops here without asking the nested handlers.
		/// </summary>
		protected virtual List<DevicePropertyParameter> getPropParameters(IDevicePropertyBase prop)
		{
			List<DevicePropertyParameter> parameters = new List<DevicePropertyParameter>();
			
			foreach (var value in HandlerValues) {
				if ((value.AvailableUserDefinedValues & EUserDefinedValueType.MIN) == EUserDefinedValueType.MIN) {
				}
				if ((value.AvailableUserDefinedValues & EUserDefinedValueType.MAX) == EUserDefinedValueType.MAX) {
				}
			}
			
			return parameters;
		}

		public object getParameter(DevicePropertyParameter parameter, IDevicePropertyBase prop)
		{
			if (propertyWorkers.ContainsKey(prop.ID)) return getPropParameter(parameter, prop);
			else {
				foreach (IPropertyHandlerNode node in NestedHandlers) {
					object value = node.getParameter(parameter, prop);
					if (value != null) return value;
				}
				return null;
			}
		}
		
		protected virtual object getPropParameter(DevicePropertyParameter parameter, IDevicePropertyBase prop)
		{
			return null;
		}

		/// <summary>
		/// Null means not handled here, so the search goes on to the next nested handler. A node
		/// that owns the property returns its own result even when it is null.
		/// </summary>
		public bool? setParameter(DevicePropertyParameter parameter, object value, IDevicePropertyBase prop)
		{
			if (propertyWorkers.ContainsKey(prop.ID)) return setPropParameter(parameter, value, prop);
			else {
				foreach (IPropertyHandlerNode node in NestedHandlers) {
					bool? result = node.setParameter(parameter, value, prop);
                    if (result.HasValue) return result;
				}
                return null;
			}
		}
		
		protected virtual bool? setPropParameter(DevicePropertyParameter parameter, object value, IDevicePropertyBase prop)
		{
			return null;
		}
		
		public bool? testParameter(DevicePropertyParameter parameter, object value, IDevicePropertyBase prop)
		{
			if (propertyWorkers.ContainsKey(prop.ID)) return testPropParameter(parameter, value, prop);
			else {
				foreach (IPropertyHandlerNode node in NestedHandlers) {
					bool? result = node.testParameter(parameter, value, prop);
					if (result.HasValue) return result;
				}
				return null;
			}

		}
		
		protected virtual bool? testPropParameter(DevicePropertyParameter parameter, object value, IDevicePropertyBase prop)
		{
			return null;
		}


		#endregion

		#region informBlock handling

		/// <summary>
		/// Stores the dependency and pushes it to the whole subtree, replacing any earlier entry
		/// with the same name.
		/// </summary>
		public virtual void setHandlerDependency(string dependend, HandlerDependency dependency)
		{
			_dependencys[dependend] = dependency;
			foreach (IPropertyHandlerNode c in NestedHandlers)
				c.setHandlerDependency(dependend, dependency);
		}

		/// <summary>
		/// Dependency name to the HandlerDependency that arbitrates blocks on it.
		/// </summary>
		private readonly Dictionary<string, HandlerDependency> _dependencys = new Dictionary<string, HandlerDependency>();
		
		protected HandlerDependency getHandlerDependency(string dependend)
		{
			HandlerDependency value;
			if (_dependencys.TryGetValue(dependend, out value))
				return value;
			return null;
		}

		/// <summary>
		/// Dependencies this node owns. Acquire and release return empty for them and holdsBlock
		/// returns true, without asking any HandlerDependency.
		/// </summary>
		private readonly HashSet<string> _ownedDependencys = new HashSet<string>();

		/// <summary>
		/// The hook may veto ownership by returning false.
		/// </summary>
		public void setDependencyOwner(string dependend)
		{
			if (setDependencyOwnerHook(dependend))
				_ownedDependencys.Add(dependend);
		}

		protected virtual bool setDependencyOwnerHook(string dependend)
		{
			return true;
		}

		/// <summary>
		/// An empty input is false. Otherwise the result is true only when every given name is
		/// owned.
		/// </summary>
		protected bool isOwnedDependency(IEnumerable<string> dependend)
		{
			if (dependend.Empty()) return false;
			return _ownedDependencys.IsSupersetOf(dependend);
		}

		/// <summary>
		/// Collects the hook's changes plus those of each nested handler that asks for this block
		/// type. Returns null when nothing produced any change.
		/// </summary>
		public IEnumerable<DependencyChangedBag> informBlock(DependencyBlockingBag bag, HALHandleContext ctx, EBlockType type)
		{
			List<DependencyChangedBag> change = null;
			
			IEnumerable<DependencyChangedBag> hook = informBlockHook(bag, ctx, type);
			if (hook != null) change = hook.ToListIfRequired();
			
			foreach (IPropertyHandlerNode ahn in NestedHandlers.Where(c => c.GetInformBlockRequested(type))) {
				IEnumerable<DependencyChangedBag> lahn = ahn.informBlock(bag, ctx, type);
				if (lahn != null) {
					if (change != null) change.AddRange(lahn);
					else change = lahn.ToListIfRequired();
				}
			}
			
			return change;
		}
		
		protected virtual IEnumerable<DependencyChangedBag> informBlockHook(DependencyBlockingBag bag, HALHandleContext ctx, EBlockType type)
		{
			return null;
		}

		/// <summary>
		/// Per-block-type answers, filled lazily and cleared whenever a nested handler is added.
		/// The base answer only reflects the nested handlers, so a leaf reports false unless it
		/// overrides GetInformBlockRequested.
		/// </summary>
		private readonly Dictionary<EBlockType, bool> _informBlockRequestedCache = new Dictionary<EBlockType, bool>(10);

		public virtual bool GetInformBlockRequested(EBlockType type)
		{
			bool val;
			if (_informBlockRequestedCache.TryGetValue(type, out val))
				return val;
			
			val = NestedHandlers.Any(c => c.GetInformBlockRequested(type));
			
			_informBlockRequestedCache[type] = val;
			return val;
		}

		/// <summary>
		/// Owned dependencies need no block. Without a context, the last recorded context for the
		/// dependency is used. The bag timestamp prefers the context's timestamp, then
		/// externalTimestamp, then the last context's timestamp, which is looked up only when a
		/// context with a null timestamp was passed. Example: a ctx with a null timestamp, external
		/// 12 and last 9 gives 12. An unregistered dependency throws.
		/// </summary>
		protected IEnumerable<DependencyChangedBag> aquireDependencyBlock(string dependend, EDependencyBlockType type, HALHandleContext ctx, HALTimestamp? externalTimestamp = null)
		{
			if (_ownedDependencys.Contains(dependend))
				return Enumerable.Empty<DependencyChangedBag>();
			
			HandlerDependency hd = getHandlerDependency(dependend);
			if (hd != null) {
				HALTimestamp lastTimestamp = default (HALTimestamp);
				if (ctx == null) ctx = getLastHandleContext(dependend);
				else if (ctx.Timestamp == null) {
					HALHandleContext lastCtx = getLastHandleContext(dependend);
					if (lastCtx != null && lastCtx.Timestamp.HasValue)
						lastTimestamp = lastCtx.Timestamp.Value;
				}
				
				DependencyBlockingBag bag = new DependencyBlockingBag(this, dependend, type, 
				                                                      ctx == null ? (externalTimestamp ?? lastTimestamp) : (ctx.Timestamp ?? externalTimestamp ?? lastTimestamp));
				return hd.block(bag, ctx);
			} else throw new NotRegisteredException("There is no HandlerDependency Registered for the Dependency: " + dependend);
		}

		/// <summary>
		/// Holds whether this node is the blocking node.
		/// checkForNoBlock is only checked if the current handler does not hold any blocks.
		/// If no block is hold in the HandlerDependency true is returned
		/// </summary>
		/// <param name="dependend">The dependency to check for</param>
		/// <param name="checkForNoBlock">true, will result in a positive result it a called HandlerDependency does not hold any block</param>
		/// <returns></returns>
		public bool? holdsBlock(string dependend, bool checkForNoBlock = false) 
		{
			if (_ownedDependencys.Contains(dependend))
				return true;
			
			HandlerDependency hd = getHandlerDependency(dependend);
			if (hd != null) {
				var endpoint = hd.BlockHoldedByNode(this);
				if (!endpoint.HasValue && checkForNoBlock && hd.NoBlockHolded) {
					return true;
				}
				return endpoint;
			}
			else throw new NotRegisteredException("There is no HandlerDependency Registered for the Dependency: " + dependend);
		}

		/// <summary>
		/// Owned dependencies have nothing to release. Otherwise the HandlerDependency unblocks
		/// this node, and an unregistered dependency throws.
		/// </summary>
		public IEnumerable<DependencyChangedBag> releaseDependencyBlock(string dependend, HALHandleContext ctx)
		{
			if (_ownedDependencys.Contains(dependend))
				return Enumerable.Empty<DependencyChangedBag>();
			
			HandlerDependency hd = getHandlerDependency(dependend);
			if (hd != null)
				return hd.unblock(this, ctx);
			else throw new NotRegisteredException("There is no HandlerDependency Registered for the Dependency: " + dependend);
		}

		#endregion

		#region Cache related

		#region get Highlight Value

		/// <summary>
		/// Owner's value first, otherwise the first non-null value from the nested handlers.
		/// getBlackoutValue below works the same way.
		/// </summary>
		public object getHighlightValue(IDeviceProperty prop)
		{
			if (propertyWorkers.ContainsKey(prop.ID)) return getPropHighlightValue(prop);
			else {
				object value = null;
				foreach (IPropertyHandlerNode node in NestedHandlers) {
					value = node.getHighlightValue(prop);
					if (value != null) return value;
				}
				return null;
			}
		}
		
		protected virtual object getPropHighlightValue(IDeviceProperty prop)
		{
			return null;
		}

		#endregion

		#region get Blackout Value

		public object getBlackoutValue(IDeviceProperty prop)
		{
			if (propertyWorkers.ContainsKey(prop.ID)) return getPropBlackoutValue(prop);
			else {
				object value = null;
				foreach (IPropertyHandlerNode node in NestedHandlers) {
					value = node.getBlackoutValue(prop);
					if (value != null) return value;
				}
				return null;
			}
		}
		
		protected virtual object getPropBlackoutValue(IDeviceProperty prop)
		{
			return null;
		}

		#endregion

		#region Get HAL Metadata

		/// <summary>
		/// Asks this node's own implementation when it owns a worker for the property or is a
		/// helper handler. Otherwise, or when that returns null, nested results are gathered. One
		/// result is returned as is. Several are attached as child metadata to a new
		/// HALDevicePropertyMetadata built with four -1 arguments.
		/// </summary>
		public HALDevicePropertyMetadata getHalMetadata(IDeviceProperty prop)
		{
			HALDevicePropertyMetadata md = null;

			if (propertyWorkers.ContainsKey(prop.ID) || IsHelperHandler)
				md = getPropHalMetadata(prop);
			if (md != null)
				return md;

			List<HALDevicePropertyMetadata> childrenMetadata = new List<HALDevicePropertyMetadata>();
			foreach (IPropertyHandlerNode node in NestedHandlers) {
				HALDevicePropertyMetadata nestedMd = node.getHalMetadata(prop);
				if (nestedMd != null)
					childrenMetadata.Add(nestedMd);
			}
			
			if (childrenMetadata.Empty()) return null;
			else if(childrenMetadata.Count == 1) return childrenMetadata[0];
			else {
				md = new HALDevicePropertyMetadata(-1, -1, -1, -1);
				md.AddChildMetadata(childrenMetadata);
				return md;
			}
		}
		
		protected virtual HALDevicePropertyMetadata getPropHalMetadata(IDeviceProperty prop)
		{
			return null;
		}

		#endregion

		#region Current Value

		/// <summary>
		/// Property ID to the last value written from this node's own bags by setCurrentValue.
		/// </summary>
		private readonly Dictionary<string, object> _currentValues = new Dictionary<string, object>();

		public event EventHandler<CurrentValueChangedEventArgs> DevicePropertyCurrentValueChanged;

		/// <summary>
		/// A cached entry is returned even when it holds null, in which case the nested handlers
		/// are not asked. Only a missing entry falls through to them.
		/// </summary>
		public virtual object getCurrentValue(IDeviceProperty prop)
		{
			if(prop == null) return null;

			object currentValue;
			if (_currentValues.TryGetValue(prop.ID, out currentValue))
				return currentValue;

			foreach (IPropertyHandlerNode node in NestedHandlers) {
				object value = node.getCurrentValue(prop);
				if (value != null)
					return value;
			}
			
			return null;
		}
		
		/// <summary>
		/// Raises the change event only when the new value differs by object.Equals. The first
		/// non-null value counts as a change, but a first null does not.
		/// </summary>
		protected void setCurrentValue(IDevicePropertyBase prop, object value)
		{
			object oldValue;
			_currentValues.TryGetValue(prop.ID, out oldValue);

			_currentValues[prop.ID] = value;
			
			if(!Equals(oldValue, value)) OnDevicePropertyCurrentValueChanged(new CurrentValueChangedEventArgs(prop, this, value));
		}

		protected void OnDevicePropertyCurrentValueChanged(CurrentValueChangedEventArgs args) {
			if(DevicePropertyCurrentValueChanged!=null) 
				DevicePropertyCurrentValueChanged(this, args);
		}

		#endregion

		#endregion
		#endregion
		
		#region Initialization

		/// <summary>
		/// Runs at most once until shutdown clears the flag. IsInitialized is set before
		/// afterInitializeHandler, so that hook already sees the node as initialized.
		/// </summary>
		public void initialize()
		{
			if (IsInitialized)
				return;

			if(InitializeNested==ENestedHandlerUsage.BEFORE) {
				foreach (IPropertyHandlerNode c in NestedHandlers) c.initialize();
			}
			
			initializeHandler();

			if (InitializeNested == ENestedHandlerUsage.AFTER) {
				foreach (IPropertyHandlerNode c in NestedHandlers) c.initialize();
			}
			
			IsInitialized = true;
			
			afterInitializeHandler();
		}
		
		protected virtual void initializeHandler() { }
		protected virtual void afterInitializeHandler() {}

		protected virtual ENestedHandlerUsage InitializeNested {
			get { return ENestedHandlerUsage.AFTER; }
		}

		/// <summary>
		/// Does nothing unless the node is initialized. Clearing the flag first makes a re-entrant
		/// shutdown return at once, and a later initialize can run again.
		/// </summary>
		public void shutdown()
		{
			if (IsInitialized) {
				IsInitialized = false;
				
				if (ShutdownNested == ENestedHandlerUsage.BEFORE)
					shutdownNestedHandler();
	
				shutdownHandler();
				
				if (ShutdownNested == ENestedHandlerUsage.AFTER)
					shutdownNestedHandler();
			}
		}
		
		protected virtual void shutdownHandler() {}
		
		private void shutdownNestedHandler()
		{
			foreach (IPropertyHandlerNode c in NestedHandlers)
				c.shutdown();
		}

		/// <summary>
		/// The event reaches this node first, then each nested subtree in insertion order, depth
		/// first.
		/// </summary>
		public void PushHandlerEvent(object sender, EventArgs e) {
			PushHandlerEventInternal(sender, e);
			foreach (IPropertyHandlerNode c in NestedHandlers) {
				c.PushHandlerEvent(sender, e);
			}
		}

		protected virtual void PushHandlerEventInternal(object sender, EventArgs e) { }

		/// <summary>
		/// Runs only the hook; nested handlers are not disposed by this call.
		/// </summary>
		public void Dispose()
		{
			DisposeHook();
		}

		protected virtual void DisposeHook() { }

		protected virtual ENestedHandlerUsage ShutdownNested {
			get { return ENestedHandlerUsage.AFTER; }
		}

		/// <summary>
		/// Returns true after a successful initialization, false otherwise.
		/// </summary>
		public bool IsInitialized { get; private set; }

		#endregion

		#region nested Context Helper

		/// <summary>
		/// True only when the context names a parent handler that matches, case-sensitively, one of
		/// this node's direct nested handlers.
		/// </summary>
		protected bool IsNestedContext(HALHandleContext context)
		{
			if (context == null) return false;
			if (string.IsNullOrEmpty(context.ParentHandlerName)) return false;
			
			lock(nestedHandlers) {
				return nestedHandlers.Any(c => c.HandlerName.Equals(context.ParentHandlerName));
			}
		}
		
		/// <summary>
		/// Null rather than empty when there are no nested handlers. Otherwise the names follow
		/// NestedHandlersOrdered.
		/// </summary>
		protected IList<string> NestedHandlerNames
		{
			get {
				lock(nestedHandlers) {
					if (nestedHandlers.Count == 0) return null;
					return NestedHandlersOrdered.Select(c => c.HandlerName).ToList();
				}
			}
		}

		#region GetVirtualChildHandlerNames

		/// <summary>
		/// Without a handler name or timestamp, the order is that of NestedHandlersOrdered.
		/// Otherwise the named handler is ranked as if handled at ts. Example: A last handled at 5,
		/// B at 8, name A with ts 10 gives A, B. Each name is paired with ValueSkipPossible for the
		/// requested handler.
		/// </summary>
		protected IList<Pair<string, bool>> GetVirtualNestedHandlerNames(string nestedHandlerName, HALTimestamp? ts)
		{
			lock(nestedHandlers) {
				if (nestedHandlers.Count == 0)
					return null;
				else if(nestedHandlerName == null || !ts.HasValue)
					return NestedHandlersOrdered.Select(c => Pair.Create(c.HandlerName, ValueSkipPossible(nestedHandlerName, c.HandlerName))).ToList();
				else
					return nestedHandlers
						.OrderByDescending(c => c.HandlerName == nestedHandlerName ? ts : (HALTimestamp?)c.LastHandleTimestamp)    // newer Timestamp = more left
						.ThenBy(c => c.HandlerName)
						.Select(c => Pair.Create(c.HandlerName, ValueSkipPossible(nestedHandlerName, c.HandlerName)))
						.ToList();
			}
		}
		
		/// <summary>
		/// Returns whether the value of a virtual nested handler can/should be skipped
		/// </summary>
		/// <param name="handlerName">Name of descending handler</param>
		/// <param name="toSkipName">Name of alledgedly skippable handler</param>
		/// <returns></returns>
		protected virtual bool ValueSkipPossible(string handlerName, string toSkipName) { return false; }
		
		#endregion
		
		#endregion

		#region misc

		/// <summary>
		/// Each source bag merges its dependencies into the first non-hidden destination bag with
		/// an equal Property. If there is none, the source bag itself is appended, so hidden bags
		/// never receive merges.
		/// </summary>
		private static void MergeLists(List<PropertyDependencyBag> dest, List<PropertyDependencyBag> source)
		{
			if (dest == null || source == null) return;
			
			foreach (PropertyDependencyBag value in source) {
				PropertyDependencyBag d =
					dest.Where(c => !c.Hidden).FirstOrDefault(f => Equals(value.Property, f.Property));
				if (d != null)
					d.AddDependencys(value.Dependencys);
				else
					dest.Add(value);
			}
		}

		/// <summary>
		/// Produces "TypeName: HandlerName&lt;hook&gt; [DeviceName]", plus "-Tag" when a tag is
		/// set. It reads ParentBeam.ParentDevice.Name, so it needs the beam and its device to be
		/// set.
		/// </summary>
		public sealed override string ToString()
		{
            String res = this.GetType().Name + ": "
                         + HandlerName
                         + this.ToStringHook() + " ["
                         + ParentBeam.ParentDevice.Name
                         + "]";
            if (Tag != null)
                res += "-" + Tag.ToString();
            return res;
		}

		protected virtual string ToStringHook()
		{
			return string.Empty;
		}

		public object Tag { get; set; }

		#region ProjectReferences

		/// <summary>
		/// Union of the nested handlers' references, where null counts as empty, and this node's
		/// own references, with duplicates removed by the HashSet.
		/// </summary>
		public IEnumerable<ResourceReference> ProjectReferences {
			get {
				lock(nestedHandlers) {
					HashSet<ResourceReference> set = nestedHandlers
						 .SelectMany(c => c.ProjectReferences.NullToEmpty()).ToHashSet();
					IEnumerable<ResourceReference> own = ProjectReferencesInternal;
					if(own != null)
						set.AddRange(own);
					return set;
				}
			}
		}
		
		protected virtual IEnumerable<ResourceReference> ProjectReferencesInternal {
			get { return null; }
		}

		#endregion
		
		#endregion
	}
}
