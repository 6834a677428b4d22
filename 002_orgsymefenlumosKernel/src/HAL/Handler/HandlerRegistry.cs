/*
 * Turns the handler elements of a device description into handler nodes and works out which node
 * answers for each property of one device beam. ParseXmlTree creates the nodes, and nodes that
 * need a parent handler are nested under one shared parent instance. BuildRegistry then registers
 * the properties on the beam and groups the nodes into HandlerDependency objects keyed by property
 * ID. Value, parameter and metadata calls start at the property and walk up its parent properties
 * until a dependency answers. Rebuilding after adding or removing sub-device handlers has to be
 * wrapped in shutdown and initialize, because the rebuild replaces every dependency object.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using org.symefen.lumos.Kernel.DeviceProperties;
using org.symefen.lumos.Kernel.DeviceProperties.SubProperties;
using org.symefen.lumos.Kernel.Devices;
using org.symefen.lumos.Kernel.Exceptions;
using org.symefen.lumos.Kernel.DeviceProperties.Base;
using org.symefen.lumos.Kernel.HAL.Filter;
using LumosLIB.Kernel.Log;
using org.symefen.lumos.Kernel.PropertyType;
using org.symefen.lumos.Kernel.Resource;
using LumosLIB.Tools.I18n;
using LumosLIB.Tools;

namespace org.symefen.lumos.Kernel.HAL.Handler {
    /// <summary>
    /// Pairs a property with the dependency keys of its handler. Hidden entries are enabled on
    /// their node but are never registered on the beam, and they are exempt from the
    /// duplicate-handler check.
    /// </summary>
    public sealed class PropertyDependencyBag {
        private readonly HashSet<string> _dependencys;
        public readonly IDeviceProperty Property;
        public readonly bool Hidden = false;
        public PropertyDependencyBag(IDeviceProperty prop, IEnumerable<string> dep) {
            // Null sequences and null keys are dropped, and duplicate keys collapse into the set.
            _dependencys = dep.NullToEmpty().NotNull().ToHashSet<string>();
            Property = prop;
        }

        public PropertyDependencyBag(IDeviceProperty prop, IEnumerable<string> dep, bool hidden) : this(prop, dep) {
            Hidden = hidden;
        }

        public IEnumerable<string> Dependencys {
            get { return _dependencys; }
        }

        /// <summary>
        /// Adding a key that is already present has no effect, because the backing store is a set.
        /// </summary>
        public void AddDependencys(IEnumerable<string> v) {
            _dependencys.AddRange(v.NullToEmpty());
        }
    }
    /// <summary>
    /// Owns the handler nodes of one beam, plus the nodes added for each sub-device beam, and
    /// routes property requests to the HandlerDependency objects built from them.
    /// </summary>
    public sealed class HandlerRegistry : IDisposable {
        private static readonly ILumosLog log = LumosLogger.getInstance(typeof (HandlerRegistry));
        public event EventHandler<CurrentValueChangedEventArgs> DevicePropertyCurrentValueChanged;

        /// <summary>
        /// Generated per instance so that handlers with no property, or bags with a null property,
        /// get a key that is unlikely to match a real property ID.
        /// </summary>
        private readonly string noPropertyDependencyKey = Guid.NewGuid().ToString();
        /// <summary>
        /// Property ID to every HandlerDependency that may handle it. A dependency shared by
        /// several properties appears in several lists.
        /// </summary>
        private readonly Dictionary<string, List<HandlerDependency>> property2Dependency =
            new Dictionary<string, List<HandlerDependency>>();

        /// <summary>
        /// A direct shortcut, filled only for properties whose dependencies all resolve to one and
        /// the same node.
        /// </summary>
        private readonly Dictionary<string, IPropertyHandlerNode> property2Handler =
            new Dictionary<string, IPropertyHandlerNode>();

        private readonly IDeviceBeam parentBeam;
        private readonly List<IPropertyHandlerNode> _handlerNodes = new List<IPropertyHandlerNode>();

        /// <summary>
        /// Keyed by sub-device beam ID, so each sub beam can contribute only one batch of handler
        /// nodes.
        /// </summary>
        private readonly Dictionary<string, List<IPropertyHandlerNode>> _subDeviceHandlerNodes =
            new Dictionary<string, List<IPropertyHandlerNode>>();

        /// <summary>
        /// The DMX address subscription is made only when the parent device is a DMXDevice, and
        /// Dispose removes it under the same check.
        /// </summary>
        public HandlerRegistry(IDeviceBeam deviceBeam) {
            if (deviceBeam == null) throw new ArgumentNullException("deviceBeam");

            parentBeam = deviceBeam;
            if (parentBeam.ParentDevice is DMXDevice) {
                ((DMXDevice) parentBeam.ParentDevice).DMXAddressesChanged += ParentDevice_DMXAddressChanged;
            }
        }

        /// <summary>
        /// Each dependency receives the event once, even if several properties refer to it.
        /// </summary>
        private void ParentDevice_DMXAddressChanged(object sender, DMXAddressChangedEventArgs e) {
            foreach (HandlerDependency dep in getUniqueList()) dep.PushHandlerEvent(sender, e);
        }

        /// <summary>
        /// Builds the registry but does not start it; initialize has to be called afterwards to
        /// start the dependencies and subscribe to value changes.
        /// </summary>
        public void parseXmlFile(DDFParseContext context) {
            List<IPropertyHandlerNode> list = ParseXmlTree(context);
            _handlerNodes.AddRange(list);
            BuildRegistry();
        }

        /// <summary>
        /// The method parameter shadows the parentBeam field. Here it names the sub beam the new
        /// nodes write to, while the nodes were parsed against this registry's own beam.
        /// </summary>
        public void AddSubHandlerNodes(DDFParseContext context, IDeviceBeam parentBeam) {
            List<IPropertyHandlerNode> list = ParseXmlTree(context);
            // An empty parse leaves the registry untouched, so the registry stays running and is
            // not rebuilt.
            if (list.Empty()) return;

            // This check runs before shutdown, so a duplicate sub beam ID throws without stopping
            // the current dependencies.
            if (_subDeviceHandlerNodes.ContainsKey(parentBeam.ID)) throw new AlreadyRegisteredException();

            // Must come before BuildRegistry, because getUniqueList reads the old dependencies
            // from property2Dependency, which the rebuild clears and refills with new objects.
            shutdown();

            foreach (IPropertyHandlerNode node in list) {
                node.ParentBeamForOutput = parentBeam;
            }

            _subDeviceHandlerNodes[parentBeam.ID] = list.ToList();
            BuildRegistry();
            initialize();
        }

        /// <summary>
        /// An unknown beam ID returns without any shutdown or rebuild. Otherwise it follows the
        /// same shutdown, rebuild and initialize order as AddSubHandlerNodes.
        /// </summary>
        public void RemoveSubHandlerNodes(IDeviceBeam parentBeam) {
            if (!_subDeviceHandlerNodes.ContainsKey(parentBeam.ID)) return;
            shutdown();
            _subDeviceHandlerNodes.Remove(parentBeam.ID);
            BuildRegistry();
            initialize();
        }

        /// <summary>
        /// Returns top-level handlers first and the synthesized required parent handlers after
        /// them. Missing handler classes are skipped only when the context allows it.
        /// </summary>
        private List<IPropertyHandlerNode> ParseXmlTree(DDFParseContext context) {
            if (context == null) throw new ArgumentNullException("context");
            if (context.Node == null) throw new ArgumentException("context XmlNode is null!", "context");

            XmlNode node = context.Node;
            Dictionary<string, IPropertyHandlerNode> requiredHandlers = new Dictionary<string, IPropertyHandlerNode>();
            List<IPropertyHandlerNode> resultHandlers = new List<IPropertyHandlerNode>();

            foreach (XmlNode childNode in node.ChildNodes.GetChildNodes()) {
                try {
                    IPropertyHandlerNode handler = HandlerFactory.getInstance().getHandlerInstance(childNode.Name);

                    // All children that name the same required class share one parent instance for
                    // this call, created on first use and holding each child as a nested handler.
                    string requiredHandlerClass = handler.RequiredParentHandler;
                    if (requiredHandlerClass != null) {
                        if (!requiredHandlers.ContainsKey(requiredHandlerClass)) {
                            IPropertyHandlerNode requiredHander =
                                HandlerFactory.getInstance().getHandlerInstance(requiredHandlerClass);
                            requiredHander.ParentBeam = ParentBeam;
                            requiredHandlers.Add(requiredHandlerClass, requiredHander);
                        }
                        requiredHandlers[requiredHandlerClass].AddNestedHandler(handler);
                    } else {
                        resultHandlers.Add(handler);
                        handler.ParentBeam = ParentBeam;
                    }
                    // Parsing happens after the handler is placed, so a handler that fails here
                    // still leaves the exception to abort the whole tree.
                    handler.parseXmlNode(childNode);
                } catch (XmlParseException) {
                    throw;
                } catch (NotRegisteredException) {
                    // With IgnoreMissingHALNodes set, an unknown element is silently skipped and
                    // parsing continues with the next child.
                    if (!context.IgnoreMissingHALNodes) {
                        throw new XmlParseException(
                            Translatable._("Unable to find HAL Handler for XML Node: \"{0}\"", childNode.Name),
                            childNode);
                    }
                } catch (Exception e) {
                    log.Debug("Error while parsing the Node {0}: {1}", e, childNode.Name, e.Message);
                    // An XmlParseException that arrives wrapped in a TargetInvocationException is
                    // rethrown unwrapped, so callers see the same exception type as from a direct
                    // parse failure.
                    if (e is System.Reflection.TargetInvocationException
                        && ((System.Reflection.TargetInvocationException) e).InnerException is XmlParseException)
                        throw ((System.Reflection.TargetInvocationException) e).InnerException;
                    throw new XmlParseException(
                        Translatable._("Unknown Error while parsing the Node \"{0}\": {1}", childNode.Name,
                            e.Message),
                        childNode);
                }
            }

            resultHandlers.AddRange(requiredHandlers.Values);
            return resultHandlers;
        }

        /// <summary>
        /// Rebuilds both lookup maps from the main nodes and all sub-device nodes. Each rebuild
        /// creates new HandlerDependency objects and adds the properties to the parent beam.
        /// </summary>
        private void BuildRegistry() {
            property2Dependency.Clear();
            property2Handler.Clear();
            // get complete handlerNode list including sub device beam handler nodes
            List<IPropertyHandlerNode> completeHandlerNodes =
                (_handlerNodes.Concat(_subDeviceHandlerNodes.Values.SelectMany(c => c))).ToList();

            // Parse dependencies

            // Build list of all IDeviceProperty classes
            Dictionary<IPropertyHandlerNode, List<PropertyDependencyBag>> properties =
                new Dictionary<IPropertyHandlerNode, List<PropertyDependencyBag>>();
            // A deferred query over the properties dictionary, so each Contains call sees every
            // bag stored so far, including optional bags appended in the second loop.
            IEnumerable<IDeviceProperty> definedProperties = properties.Values.SelectMany(c => c)
                .Select(c => c.Property)
                .NotNull();

            foreach (IPropertyHandlerNode node in completeHandlerNodes) {
                List<PropertyDependencyBag> nodeProperties = node.HandleProperties;
                foreach (PropertyDependencyBag prop in nodeProperties.Where(c => c.Property != null)) {
                    // Example: if node A and then node B both list property P as non-hidden, the
                    // check passes for A, but for B it finds P in A's stored list and throws.
                    if (!prop.Hidden && definedProperties.Contains(prop.Property)) {
                        throw new XmlParseException(
                            Translatable._(
                                "There are two Handlers for the same Property: {0}",
                                prop.Property.Name));
                    }
                    node.enableHandleProperty(prop.Property);
                }
                // Hidden bags are removed after their property has been enabled, so they never
                // reach addProperty or the dependency maps.
                nodeProperties.RemoveAll(c => c.Hidden);
                properties[node] = nodeProperties;
            }

            foreach (IPropertyHandlerNode node in completeHandlerNodes) {
                List<PropertyDependencyBag> nodeProperties = node.OptionalHandleProperties;
                foreach (PropertyDependencyBag prop in nodeProperties.Where(c => c.Property != null)) {
                    // An optional property is taken only if no earlier node already claims it.
                    // Because a taken bag is appended to a stored list, a later node offering the
                    // same optional property is skipped.
                    if (prop.Hidden || !definedProperties.Contains(prop.Property)) {
                        node.enableHandleOptionalProperty(prop.Property);
                        if (!prop.Hidden)
                            properties[node].Add(prop);
                    }
                }
            }

            // Bags with a null property stay in the lists, so they can feed the dependency maps,
            // but they are filtered out here.
            foreach (PropertyDependencyBag p in completeHandlerNodes.SelectMany(c => properties[c]).Where(c => c.Property != null))
                ParentBeam.addProperty(p.Property);

            // initialize HandleDependencys from Properties
            Dictionary<string, HandlerDependency> dependency2HandlerNode =
                new Dictionary<string, HandlerDependency>();
            List<HandlerDependency> noDependency2HandlerDependency = new List<HandlerDependency>();

            foreach (IPropertyHandlerNode node in completeHandlerNodes) {
                List<PropertyDependencyBag> nodeProperties = properties[node];
                // A node with no remaining properties still gets its own dependency under the
                // generated key, so it is initialized, shut down and notified like the others.
                if (nodeProperties.Count == 0) {
                    HandlerDependency hd = new HandlerDependency(this, "");
                    noDependency2HandlerDependency.Add(hd);
                    hd.addHandlerNode(node);
                    if (!property2Dependency.ContainsKey(noPropertyDependencyKey))
                        property2Dependency[noPropertyDependencyKey] =
                            new List<HandlerDependency>();

                    property2Dependency[noPropertyDependencyKey].Add(hd);
                } else {
                    // Build all new dependencys
                    foreach (PropertyDependencyBag prop in nodeProperties) {
                        // A bag without a property is filed under the generated key.
                        string propID = prop.Property != null ? prop.Property.ID : noPropertyDependencyKey;
                        if (prop.Dependencys.Empty()) {
                            HandlerDependency dep = new HandlerDependency(this, "");
                            noDependency2HandlerDependency.Add(dep);
                            dep.addHandlerNode(node);

                            if (!property2Dependency.ContainsKey(propID))
                                property2Dependency[propID] =
                                    new List<HandlerDependency>();
                            property2Dependency[propID].Add(dep);
                        } else {
                            // Nodes that name the same dependency key share one HandlerDependency.
                            // Each property of those nodes lists that shared object.
                            foreach (string d in prop.Dependencys) {
                                if (!dependency2HandlerNode.ContainsKey(d))
                                    dependency2HandlerNode[d] = new HandlerDependency(this, d);

                                dependency2HandlerNode[d].addHandlerNode(node);

                                if (!property2Dependency.ContainsKey(propID))
                                    property2Dependency[propID] =
                                        new List<HandlerDependency>();

                                property2Dependency[propID].Add(dependency2HandlerNode[d]);
                            }
                        }
                    }
                }
            }

            // Called on every dependency built in this pass, after all nodes have been added to
            // them.
            foreach (HandlerDependency ad in noDependency2HandlerDependency.Concat(dependency2HandlerNode.Values))
                ad.ParsingCompleted();

            // The direct mapping is made only when every dependency for the key reports a single
            // handler node, and those nodes pass the Same check under reference equality.
            // Otherwise lookups go through the dependencies.
            foreach (KeyValuePair<string, List<HandlerDependency>> dep in property2Dependency) {
                if (dep.Value.All(c => c.IsSingleHandlerDependency) &&
                    dep.Value.Select(c => c.SingleHandlerNode).Same((n, m) => n == m))
                    property2Handler[dep.Key] = dep.Value.Select(c => c.SingleHandlerNode).First();
            }
        }

        /// <summary>
        /// A subscriber's exception is logged and swallowed, so it does not propagate into the
        /// handler node that raised the event. It still stops any subscribers that come after it in
        /// the invocation list.
        /// </summary>
        private void OnDevicePropertyCurrentValueChanged(object sender,
            CurrentValueChangedEventArgs eventArgs) {
            try {
                if (DevicePropertyCurrentValueChanged != null)
                    DevicePropertyCurrentValueChanged(sender, eventArgs);
            } catch (Exception e) {
                log.Error("Uncatched Exception in DevicePropertyCurrentValueChanged Event: {0}", e, e.Message);
            }
        }

        public IDeviceBeam ParentBeam {
            get { return parentBeam; }
        }

        /// <summary>
        /// Covers main and sub-device nodes alike, so it is safe to call again after a rebuild
        /// without doubling the event subscriptions.
        /// </summary>
        public void initialize() {
            foreach (HandlerDependency dep in getUniqueList()) dep.initialize();
            foreach (IPropertyHandlerNode node in _handlerNodes.Concat(_subDeviceHandlerNodes.Values.SelectMany(c => c))) {
                // Prevent dual registration;
                node.DevicePropertyCurrentValueChanged -= OnDevicePropertyCurrentValueChanged;
                node.DevicePropertyCurrentValueChanged += OnDevicePropertyCurrentValueChanged;
            }
        }

        /// <summary>
        /// Stops the dependencies currently in the maps and unsubscribes every node. It leaves the
        /// maps intact, so initialize can restart the same objects.
        /// </summary>
        public void shutdown() {
            foreach (HandlerDependency dep in getUniqueList()) dep.shutdown();

            foreach (IPropertyHandlerNode node in _handlerNodes.Concat(_subDeviceHandlerNodes.Values.SelectMany(c => c)))
                node.DevicePropertyCurrentValueChanged -= OnDevicePropertyCurrentValueChanged;
        }

        /// <summary>
        /// Returns null when no property in the parent chain has a handler. It returns false when a
        /// dependency yields no node, or when two dependencies of one property yield different
        /// nodes. Otherwise it returns the handler's result.
        /// </summary>
        public bool? handlePropertyValue(HALHandleContext ctx) {
            // Recursive check for every property and its subproperties if a handler is registered which can handleValue this property
            IDevicePropertyBase prop = ctx.Property;
            while (prop != null) {
                string propID = prop.ID;
                IPropertyHandlerNode thisNode = null;
                if (!property2Handler.TryGetValue(propID, out thisNode)) {
                    List<HandlerDependency> depHandler;
                    if (property2Dependency.TryGetValue(propID, out depHandler)) {
                        foreach (HandlerDependency handlerDependency in depHandler) {
                            IPropertyHandlerNode thatNode =
                                handlerDependency.getHandlerNode(ctx.PropertyValue);

                            // Example: property P with dependencies D1 and D2. If D1 yields node N
                            // and D2 yields N, then N handles the value; if D2 yields M or null,
                            // the result is false and parent properties are not tried.
                            if (thatNode == null) return false; // no handler for this property and dependency
                            if (thisNode == null) thisNode = thatNode; // set determined handler
                            else if (thisNode != thatNode) return false; // Multiple handlers declared their responsibility for this property
                        }
                    }
                }

                if (thisNode != null) {
                    // Apply Filter
                    if (prop is IDeviceProperty) {
                        // Filters are looked up only when the property that found a handler is a
                        // full device property, not a sub-property.
                        IEnumerable<IHALPropertyValueFilter> filter =
                            HALFilterManager.getInstance().getPropertyFilters(((IDeviceProperty) prop).getDevicePropertyID());
                        ctx.ApplyPropertyValueFilters(filter);
                    }

                    // Handler found
                    return thisNode.handleValue(ctx);
                }

                // Example: if sub-property S has no entry but its parent P does, the next pass
                // resolves P's handler. It is still called with the original context, whose
                // Property is S.
                if (prop.IsSubProperty) prop = ((IDeviceSubProperty) prop).ParentDeviceProperty; // look to parent property
                else prop = null;
            }

            // A distinct null, so callers can tell "no handler" apart from a handler that refused.
            return null; // No handler found!
        }

        /// <summary>
        /// Each accessor below returns the first non-null answer from the property's dependencies,
        /// moving up the parent chain.
        /// </summary>
        public object getCurrentValue(IDeviceProperty prop) {
            return ForEachHandlerDependency(prop, h => h.getCurrentValue(prop));
        }

        public IPropertyType getTypeInstance(IDeviceProperty prop) {
            return ForEachHandlerDependency(prop, h => h.getTypeInstance(prop));
        }

        public List<DevicePropertyParameter> getParameters(IDevicePropertyBase prop) {
            return ForEachHandlerDependency(prop, h => h.getParameters(prop));
        }

        public object getParameter(DevicePropertyParameter parameter, IDevicePropertyBase prop) {
            return ForEachHandlerDependency(prop, h => h.getParameter(parameter, prop));
        }

        public bool? setParameter(DevicePropertyParameter parameter, object value,
            IDevicePropertyBase prop) {
            return ForEachHandlerDependency(prop, h => h.setParameter(parameter, value, prop));
        }

        public bool? testParameter(DevicePropertyParameter parameter, object value,
            IDevicePropertyBase prop) {
            return ForEachHandlerDependency(prop, h => h.testParameter(parameter, value, prop));
        }

        public object getBlackoutValue(IDeviceProperty prop) {
            return ForEachHandlerDependency(prop, h => h.getBlackoutValue(prop));
        }

        public object getHighlightValue(IDeviceProperty prop) {
            return ForEachHandlerDependency(prop, h => h.getHighlightValue(prop));
        }

        public IEnumerable<ResourceReference> ProjectReferences {
            get { return getUniqueList().SelectMany(c => (c.ProjectReferences.NullToEmpty())); }
        }

        #region Util
        /// <summary>
        /// Only the first non-null list from the dependency walk is used. Null entries are removed
        /// before the count decides the shape of the result.
        /// </summary>
        internal HALDevicePropertyMetadata getHalMetadata(IDeviceProperty prop) {
            List<HALDevicePropertyMetadata> metadatas = ForEachHandlerDependency(prop, c => c.getHalMetadatas(prop))
                .NullToEmpty()
                .NotNull()
                .ToList();

            if (metadatas.Count == 0) return null;
            if (metadatas.Count == 1) return metadatas[0];
            // When there are several metadata entries, they are wrapped as children of a new
            // container built with -1 for every constructor argument.
            HALDevicePropertyMetadata metadata = new HALDevicePropertyMetadata(-1, -1, -1, -1);
            metadata.AddChildMetadata(metadatas);
            return metadata;
        }

        /// <summary>
        /// Tries each dependency listed for the property in list order, and then the same for each
        /// parent property. It returns default(T) if none answers; for reference types and bool?
        /// that is null.
        /// </summary>
        private T ForEachHandlerDependency<T>(IDevicePropertyBase prop, Func<HandlerDependency, T> work) {
            IDevicePropertyBase p = prop;
            while (p != null) {
                string propID = p.ID;
                if (property2Dependency.ContainsKey(propID)) {
                    foreach (HandlerDependency hd in property2Dependency[propID]) {
                        T value = work(hd);
                        if (value != null) return value;
                    }
                }

                if (p.IsSubProperty) p = ((IDeviceSubProperty) p).ParentDeviceProperty;
                else p = null;
            }

            return default(T);
        }

        /// <summary>
        /// Distinct is needed because one dependency can be listed under several property IDs and
        /// must be started, stopped or disposed only once.
        /// </summary>
        private IEnumerable<HandlerDependency> getUniqueList() {
            return property2Dependency.Values.SelectMany(c => c).Distinct();
        }
        #endregion

        /// <summary>
        /// Disposes the dependencies and removes the DMX address subscription made in the
        /// constructor. The node value-change subscriptions are left as they are.
        /// </summary>
        public void Dispose() {
            foreach (HandlerDependency dep in getUniqueList()) dep.Dispose();
            if (ParentBeam.ParentDevice is DMXDevice) {
                ((DMXDevice) ParentBeam.ParentDevice).DMXAddressesChanged -= ParentDevice_DMXAddressChanged;
            }
        }
    }
}
