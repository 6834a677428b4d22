/*
 * Turns the ranges of a device-definition XML handler node into selectable effects, grouped by
 * lowercase range type, with an "open" type that must be present, and optionally pairs them with
 * nested rotation and index helper handlers. parseXmlNode checks the ranges, attaches a
 * DeviceEffect to each accepted range, parses the nested nodes and then builds the per-type effect
 * lists; PropHandleProperties relies on those lists to lazily create the effect, rotation and
 * index properties. Setting a value goes from getPropertyWorker through handleEffectValue to
 * handlePropValue, which finds the matching range and writes the DMX channel. _currentEffectValues
 * remembers, under a lock, the last effect and timestamp per type, so selecting "open" can replay
 * the newest non-open effect of another type, and a nested rotation or index change can rewrite
 * the stored effect. Subclasses provide EffectIndex and CreateEffectProperty.
 */
using log4net;
using LumosLIB;
using LumosLIB.Kernel.Log;
using LumosLIB.Tools;
using LumosLIB.Tools.I18n;
using org.symefen.lumos.Kernel.DeviceProperties;
using org.symefen.lumos.Kernel.DeviceProperties.Base;
using org.symefen.lumos.Kernel.PropertyType;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using org.symefen.lumos.Kernel.Exceptions;
using org.symefen.lumos.Kernel.Resource;

namespace org.symefen.lumos.Kernel.HAL.Handler.Effect {
    public abstract class AbstractEffectHandlerNode : AbstractDMXHandlerNode {
        private static readonly ILumosLog log = LumosLogger.getInstance(typeof(AbstractEffectHandlerNode));

        /// <summary>
        /// Both suffixes are appended to an effect type to key the rotation and index dictionaries
        /// and to name the property, e.g. "prism" + "rotation" gives "prismrotation".
        /// </summary>
        private const string INDEX_SUFFIX = "index";
        private const string ROTATION_SUFFIX = "rotation";

        private readonly String _rotationHandlerName;
        private readonly String _indexHandlerName;

        /// <summary>
        /// Each nested node is assigned at most once in parseXmlNode and stays null when the XML
        /// has no child with the matching name.
        /// </summary>
        private RotationHandlerNode effectrotationNode = null;
        private RangesHandlerNode effectindexNode = null;

        /// <summary>
        /// Keyed by lowercase range type; each list holds distinct effects in range order.
        /// getPropTypeInstance and handleEffectValue read the "open" entry directly.
        /// </summary>
        private readonly Dictionary<string, List<DeviceEffect>> _effectLists = new Dictionary<string, List<DeviceEffect>>();

        /// <summary>
        /// Filled lazily by PropHandleProperties; the rotation and index maps use the type plus
        /// suffix as key, while this one uses the bare type.
        /// </summary>
        private readonly Dictionary<string, IEffectProperty> _effectProperties = new Dictionary<string, IEffectProperty>();
        private readonly Dictionary<string, IEffectRotationOrIndexProperty> _effectRotationProperties = new Dictionary<string, IEffectRotationOrIndexProperty>();
        private readonly Dictionary<string, IEffectRotationOrIndexProperty> _effectIndexProperties = new Dictionary<string, IEffectRotationOrIndexProperty>();
        /// <summary>
        /// Last effect and handle timestamp per effect type; every access locks this dictionary.
        /// </summary>
        private readonly Dictionary<string, CurrentValueBag> _currentEffectValues = new Dictionary<String, CurrentValueBag>();

        /// <summary>
        /// Lowercase allowed types without "open"; when empty, parsing accepts ranges of any type.
        /// </summary>
        private readonly HashSet<String> allowedTypesNoOpen = new HashSet<string>();



        /// <summary>
        /// A null allowedTypes array is accepted. "open" is removed because parseXmlNode always
        /// checks it on its own and never filters it out.
        /// </summary>
        protected AbstractEffectHandlerNode(String rotationhandlername, String indexhandlername, params String[] allowedTypes) {
            if (allowedTypes != null)
                allowedTypesNoOpen.AddRange(allowedTypes.NotNull().Select(c => c.ToLowerInvariant()));
            allowedTypesNoOpen.Remove("open");
            _rotationHandlerName = rotationhandlername;
            _indexHandlerName = indexhandlername;
        }

        private class CurrentValueBag {
            public readonly DeviceEffect Value;
            public readonly HALTimestamp? Timestamp = null;

            public CurrentValueBag(DeviceEffect value, HALTimestamp? timestamp) {
                Value = value;
                Timestamp = timestamp;
            }
        }

        /// <summary>
        /// When no timestamp is given, the type's previous timestamp is kept, so an update without
        /// one does not drop the type out of the newest-first ordering in handlePropValueOpen.
        /// Example: stored at ts 5, updated with null, stays at 5.
        /// </summary>
        private void setCurrentEffectValue(IEffectProperty prop, DeviceEffect e, HALTimestamp? ts) {
            lock (_currentEffectValues) {
                if (!ts.HasValue && _currentEffectValues.ContainsKey(prop.EffectType))
                    ts = _currentEffectValues[prop.EffectType].Timestamp;
                _currentEffectValues[prop.EffectType] = new CurrentValueBag(e, ts);
            }
        }

        #region Parsing of the Handler node, child nodes and its nested ones

        /// <summary>
        /// The base parse has to run first so the ranges exist; parsing fails unless there is at
        /// least one allowed non-open range and one "open" range, which later indexing of open[0]
        /// depends on.
        /// </summary>
        public override void parseXmlNode(XmlNode ddfnode) {

            base.parseXmlNode(ddfnode);

            //check if empty
            if (getPossibleValues(EHandlerValueType.ALL, allowedTypesNoOpen.ToArray(), null).Empty())
                throw XmlParseExceptionFactory.RangeStepMissing(ddfnode, allowedTypesNoOpen.ToArray());

            //check if empty
            if (getPossibleValues(EHandlerValueType.ALL, "open", null).Empty())
                throw XmlParseExceptionFactory.RangeStepMissing(ddfnode, "open");

            //parse
            int i = 0;
            // i only advances for accepted ranges, so effect indices are consecutive across the
            // effects that are kept.
            foreach (DMXRangeWithDiscreteValue r in getPossibleValues(EHandlerValueType.ALL)) {
                // Skips ranges whose type is outside a non-empty allowed set; "open" ranges always
                // pass.
                if (!r.Type.EqualsIgnoreCase("open") && allowedTypesNoOpen.Count > 0 && !allowedTypesNoOpen.Contains(r.Type.ToLowerInvariant())) {
                    //ignore
                    continue;
                }

                // Every accepted range must have a caption, because it becomes the effect's
                // display name.
                if (r.Caption == null)
                    throw XmlParseExceptionFactory.MissingAttribute("caption", r.BaseNode);
                // These types are rejected with a message that names the correct type or the
                // correct tag.
                if (r.Type.EqualsIgnoreCase("prisma"))
                    throw new XmlParseException(Translatable._("Wrong \"{0}\" Attribute \"{1}\" in Node \"{2}\". Use \"{3}\" instead", "type", "prisma", ddfnode.Name, "prism"), r.BaseNode);
                if (r.Type.EqualsIgnoreCase("gobo"))
                    throw new XmlParseException(Translatable._("Missplaced \"{0}\" Attribute \"{1}\" in Node \"{2}\". Use inside \"{3}\" Tag instead", "type", "gobo", ddfnode.Name, "gobowheel"), r.BaseNode);
                if (r.Type.EqualsIgnoreCase("color"))
                    throw new XmlParseException(Translatable._("Missplaced \"{0}\" Attribute \"{1}\" in Node \"{2}\". Use inside \"{3}\" Tag instead", "type", "color", ddfnode.Name, "colorwheel"), r.BaseNode);

                // Storing the effect as the range value lets createEffectsList and handlePropValue
                // later find ranges by effect.
                DeviceEffect dev = new DeviceEffect(r.Caption, EffectIndex, r.Type, i++);
                r.Value = dev;

                // The "val" text is treated as an image resource name; if the resource is missing,
                // the error is logged, the range is flagged and the effect gets no image. Open
                // effects never get an image.
                if (!String.IsNullOrEmpty(r.StringValue) && !dev.IsOpen) {
                    if (!ResourceManager.getInstance().existsResource(EResourceDataType.IMAGE, r.StringValue)) {
                        log.Error("The Icon {0} defined in the \"val\" Attribute in Node {1} doesn't exist!", r.StringValue, ddfnode.Name);
                        r.StringValueInvalid = true;
                    } else {
                        dev.EffectImage = r.StringValue;
                    }
                }

            }

            //parse and attach nested nodes (Rotation, Index, ...)
            foreach (XmlNode node in ddfnode.ChildNodes.GetChildNodes()) {
                // Only children named like the rotation or index handler produce a handler; other
                // children are ignored here.
                AbstractRangesHandlerNode h = null;
                if (node.Name.EqualsIgnoreCase(_rotationHandlerName)) {
                    // A second rotation child throws instead of replacing the first one.
                    if (effectrotationNode != null)
                        throw XmlParseExceptionFactory.NodeAlreadyDefined(node.Name.ToCamelcase(), node);
                    h = effectrotationNode = new RotationHandlerNode(this, EffectIndex, EZeroValueHandling.NORMAL);
                } else if (node.Name.EqualsIgnoreCase(_indexHandlerName)) {
                    if (effectindexNode != null)
                        throw XmlParseExceptionFactory.NodeAlreadyDefined(node.Name.ToCamelcase(), node);
                    h = effectindexNode = new RangesHandlerNode(EZeroValueHandling.NORMAL, EDependencyBlockType.BY_TIMESTAMP);
                }

                // The name is set and the handler registered before it parses its own node, and it
                // is marked as a helper only after that parse.
                if (h != null) {
                    h.HandlerName = node.Name.ToLowerInvariant();
                    AddNestedHandler(h);
                    h.parseXmlNode(node);
                    //Mark Rotation or Index as Helper
                    h.SetHelperHandler();
                }
            }

            //parse
            createEffectsList();

        }

        #endregion

        #region HAL handling

        /// <summary>
        /// Starts from the base result and can only lower it: false when a nested rotation or index
        /// handler has no dependencies, or when it already lists this dependency channel.
        /// </summary>
        protected override bool setDependencyOwnerHook(String dependend) {
            bool possetable = base.setDependencyOwnerHook(dependend);

            if (effectrotationNode != null) {
                var rotdeps = effectrotationNode.Dependencies;
                if (rotdeps.Empty())
                    possetable = false;
                else if (rotdeps.Contains(dependend)) {
                    //we are the first usage of the dependencychannel, we need to relinquish it
                    possetable = false;
                }
            }

            if (effectindexNode != null) {
                var rotdeps = effectindexNode.Dependencies;
                if (rotdeps.Empty())
                    possetable = false;
                else if (rotdeps.Contains(dependend)) {
                    //we are the first usage of the dependencychannel, we need to relinquish it
                    possetable = false;
                }
            }

            return possetable;
        }

        /// <summary>
        /// Looks up the property created for the parent effect's type; null when it has not been
        /// created yet. Non-effect contexts and unknown handlers fall through to the base.
        /// </summary>
        public override IDevicePropertyBase getNestedProperty(HALHandleContext parentContext, IPropertyHandlerNode nestedHandler) {

            String effectType = null;
            if (parentContext.Property is IEffectProperty)
                effectType = ((IEffectProperty)parentContext.Property).EffectType;

            if (!String.IsNullOrEmpty(effectType)) {
                if (nestedHandler == this)
                    return _effectProperties.TryGetWithDefault(effectType, null);
                if (nestedHandler == effectrotationNode)
                    return _effectRotationProperties.TryGetWithDefault(effectType + ROTATION_SUFFIX, null);
                if (nestedHandler == effectindexNode)
                    return _effectIndexProperties.TryGetWithDefault(effectType + INDEX_SUFFIX, null);
            }

            return base.getNestedProperty(parentContext, nestedHandler);
        }

        /// <summary>
        /// Effect properties are handled here; rotation and index properties are delegated to the
        /// nested handlers; anything else gets no worker.
        /// </summary>
        protected override PropertyHandlerWorker getPropertyWorker(IDeviceProperty prop) {
            if (prop is IEffectProperty)
                return handleEffectValue;
            if (prop is ItemRotationProperty)
                return handleEffectRotationValue;
            if (prop is ItemIndexProperty)
                return handleEffectIndexValue;

            return null;
        }

        /// <summary>
        /// Accepts either a DeviceEffect or a value convertible to bool. true selects the type's
        /// single effect (Single throws if the list holds zero or several), false selects the first
        /// "open" effect.
        /// </summary>
        private bool handleEffectValue(HALHandleContext ctx) {
            IEffectProperty prop = ctx.Property as IEffectProperty;
            if (prop == null)
                return false;

            DeviceEffect dev = ctx.Value as DeviceEffect;
            if (dev != null) {
                dev = handlePropValue(dev, ctx, prop, false);
                if (dev == null)
                    return false;
                ctx.AddHandleBag(CreateOneItem(ctx.Property, dev));
                return true;
            } else {

                bool boolval;
                if (LumosTools.TryConvertToBool(ctx.Value, out boolval)) {

                    if (boolval)
                        dev = _effectLists[prop.EffectType].Single();
                    else
                        dev = _effectLists["open"].First();

                    dev = handlePropValue(dev, ctx, prop, false);
                    // In the bool path the handle bag records the bool rather than the resolved
                    // effect.
                    ctx.AddHandleBag(CreateOneItem(ctx.Property, boolval));

                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Matches the input by Equals against the ranges possible in this context; null when
        /// nothing matches, which the callers treat as failure.
        /// </summary>
        private DeviceEffect handlePropValue(DeviceEffect input, HALHandleContext ctx, IEffectProperty prop, bool isNestedChange) {
            //find range in possible values
            DMXRangeWithDiscreteValue s = getPossibleValues(EHandlerValueType.POSSIBLE, ctx: ctx).FirstOrDefault(c => c.Value is DeviceEffect && c.Value.Equals(input));
            if (s != null) {

                if (input.IsOpen)
                    return handlePropValueOpen(s, input, ctx, prop, isNestedChange);
                else
                    return handlePropValueNonOpen(s, input, ctx, prop, isNestedChange);

            }
            return null;
        }

        /// <summary>
        /// The DMX channel is written only when setActualValue reports a range change or when a
        /// nested change forces it; either way the effect is recorded as current.
        /// </summary>
        private DeviceEffect handlePropValueNonOpen(DMXRangeWithDiscreteValue s, DeviceEffect input, HALHandleContext ctx, IEffectProperty prop, bool isNestedChange) {
            //set ActualValue to get signaled if value changes
            EValueChangeType change = EValueChangeType.NONE;
            setActualValue(s, ref change, ctx);

            if ((change & EValueChangeType.RANGE) == EValueChangeType.RANGE || isNestedChange) {
                DMXValueBag vals = new DMXValueBag();
                // The range supplies one DMX value combined with the nested handlers' sub-values;
                // anything other than an initialized bag means nothing is written.
                object o = s.getValue(input, NestedHandlerNames, EValueOptions.NONE);
                if (o is DMXValueBag)
                    vals = (DMXValueBag)o;
                if (vals.Initialized) {
                    // The dependency block is acquired before writing. An open effect can get here
                    // through handlePropValueOpen, and then the nested blocks and this channel's
                    // block are released again.
                    aquireDependencyBlock(DMXOffset.ToString(), GetBlockForEffectType(prop.EffectType), ctx);
                    setDMXValue(DMXOffset, vals.DMXValue, ctx);
                    if (input.IsOpen) {
                        ReleaseBlock(effectindexNode, ctx);
                        ReleaseBlock(effectrotationNode, ctx);
                        releaseDependencyBlock(DMXOffset.ToString(), ctx);
                    }
                }
            }

            setCurrentEffectValue(prop, input, ctx.Timestamp);

            return input;
        }

        /// <summary>
        /// SINGLE when the type has a rotation or index property whose nested handler shares a DMX
        /// dependency with this handler; otherwise BY_TIMESTAMP.
        /// </summary>
        private EDependencyBlockType GetBlockForEffectType(string type) {
            if (effectrotationNode != null && _effectRotationProperties.ContainsKey(type + ROTATION_SUFFIX) &&
                effectrotationNode.Dependencies.Intersect(Dependencies).NotEmpty())
                return EDependencyBlockType.SINGLE;
            else if (effectindexNode != null && _effectIndexProperties.ContainsKey(type + INDEX_SUFFIX) &&
                effectindexNode.Dependencies.Intersect(Dependencies).NotEmpty())
                return EDependencyBlockType.SINGLE;
            return EDependencyBlockType.BY_TIMESTAMP;
        }

        /// <summary>
        /// Selecting "open" for one type does not clear the channel if another type currently holds
        /// a timestamped non-open effect; the newest of these is re-applied instead. Example: gobo
        /// at ts 5, prism at ts 8, open requested for gobo: prism is re-applied and gobo is
        /// recorded as open.
        /// </summary>
        private DeviceEffect handlePropValueOpen(DMXRangeWithDiscreteValue s, DeviceEffect input, HALHandleContext ctx,
            IEffectProperty prop, bool isNestedChange) {

            // The lock is held across the nested handling; setCurrentEffectValue locks the same
            // object again, which the reentrant lock allows on the same thread.
            lock (_currentEffectValues) {

                var curvalue = _currentEffectValues
                    .Where(c => !c.Key.Equals(prop.EffectType)) //filter the requested one
                    .Select(c => c.Value)
                    .Where(c => c.Timestamp.HasValue && !c.Value.IsOpen) //ignore those with nonexistant or open handle time
                    .OrderByDescending(c => c.Timestamp.Value) //sort by handletimestamp
                    .FirstOrDefault();
                if (curvalue != null) {

                    //create nested context
                    IEffectProperty p = _effectProperties[curvalue.Value.Type];
                    handlePropValue(curvalue.Value, ctx.CreateNestedContext(p, curvalue.Value, curvalue.Timestamp, HandlerName), p, isNestedChange);
                    setCurrentEffectValue(prop, input, ctx.Timestamp);
                    return input;
                }

                // With no other active effect, the open range itself is written.
                return handlePropValueNonOpen(s, input, ctx, prop, isNestedChange);

            }
        }

        /// <summary>
        /// Numeric values go straight to the nested rotation handler; false when none was parsed.
        /// </summary>
        private bool handleEffectRotationValue(HALHandleContext ctx) {
            if (effectrotationNode != null)
                return effectrotationNode.handleNumericValue(ctx);
            return false;
        }

        /// <summary>
        /// Same as rotation, for the nested index handler.
        /// </summary>
        private bool handleEffectIndexValue(HALHandleContext ctx) {
            if (effectindexNode != null)
                return effectindexNode.handleNumericValue(ctx);
            return false;
        }


        /// <summary>
        /// Reacts only to range or value changes of a nested rotation or index property, and only
        /// when its parent effect has a stored value. It re-runs that effect with isNestedChange
        /// set, which forces a DMX rewrite with the new sub-values; the nested context passes no
        /// timestamp.
        /// </summary>
        protected override bool informNestedValueChanged(EValueChangeType change, HALHandleContext nestedContext) {
            if ((change & EValueChangeType.RANGE) == EValueChangeType.RANGE || (change & EValueChangeType.VALUE) == EValueChangeType.VALUE) {
                //find effect referenced from nested property
                IEffectRotationOrIndexProperty val = nestedContext.Property as IEffectRotationOrIndexProperty;
                if (val == null)
                    return false;
                CurrentValueBag bag;
                lock (_currentEffectValues) {
                    if (!_currentEffectValues.TryGetValue(val.ParentEffectType, out bag))
                        return false;
                }
                IEffectProperty prop = _effectProperties[val.ParentEffectType];
                var ctx = nestedContext.CreateNestedContext(prop, bag.Value, null, HandlerName);
                DeviceEffect setv = handlePropValue(bag.Value, ctx, prop, true);
                if (setv != null) {
                    ctx.AddHandleBag(CreateOneItem(ctx.Property, setv));
                    return true;
                }
            }
            return false;
        }


        /// <summary>
        /// Properties are only created for non-empty, non-open types that have none yet, so
        /// repeated reads reuse the existing objects.
        /// </summary>
        protected override List<PropertyDependencyBag> PropHandleProperties {
            get {
                List<PropertyDependencyBag> propsN = new List<PropertyDependencyBag>();

                //effects
                var effProps = _effectLists
                                    .Where(c => !c.Key.EqualsIgnoreCase("open", true) && c.Value.Count > 0)
                                    .Where(c => !_effectProperties.ContainsKey(c.Key));

                EPropertyType pt;
                foreach (var t in effProps) {

                    try {
                        // The property type is the enum member whose name matches the effect type
                        // case-insensitively; otherwise VIRTUAL.
                        pt = (EPropertyType)Enum.Parse(typeof(EPropertyType), t.Key, true);
                    } catch {
                        pt = EPropertyType.VIRTUAL;
                    }

                    IEffectProperty p = CreateEffectProperty(t.Key, t.Value, pt);
                    _effectProperties[t.Key] = p;
                }
                foreach (KeyValuePair<string, IEffectProperty> kvp in _effectProperties) {
                    // Every effect property depends on this handler's own dependency channels.
                    propsN.Add(new PropertyDependencyBag(kvp.Value, getDependencies()));
                }

                if (effectrotationNode != null) {
                    //create rotation property for all effects
                    var effRotProps = _effectLists
                                        .Where(c => !c.Key.EqualsIgnoreCase("open", true) && c.Value.Count > 0)
                                        .Where(c => !_effectRotationProperties.ContainsKey(c.Key + ROTATION_SUFFIX))
                                        .Select(c => c.Key);
                    if (effRotProps.Any()) {

                        // When the rotation handler has no values of its own, only types whose
                        // first matching range carries rotation sub-values get a rotation
                        // property.
                        if (!effectrotationNode.HasHandlerValues(EHandlerValueType.ALL, null)) {
                            var vals = getPossibleValues(EHandlerValueType.ALL).ToList();
                            effRotProps = effRotProps.Where(c => vals.Any(d => d.Type.EqualsIgnoreCase(c, true))) //only those where effects exist
                                .Where(c => vals.FirstOrDefault(d => d.Type.EqualsIgnoreCase(c, true)).getSubValues(effectrotationNode.HandlerName).NotEmpty()); //only those where rotation exists
                        }

                        foreach (var s in effRotProps) {
                            String name = s + ROTATION_SUFFIX;

                            try {
                                pt = (EPropertyType)Enum.Parse(typeof(EPropertyType), name, true);
                            } catch {
                                // Falls back to RING_ROTATION when "typerotation" matches no enum
                                // member.
                                pt = EPropertyType.RING_ROTATION;
                            }

                            ItemRotationProperty p = new ItemRotationProperty(ParentBeam, name.ToCamelcase(), s, pt, EffectIndex);
                            _effectRotationProperties[name] = p;
                        }
                    }
                    foreach (KeyValuePair<string, IEffectRotationOrIndexProperty> kvp in _effectRotationProperties) {
                        // Rotation properties depend on the rotation handler's channels rather
                        // than on this handler's.
                        propsN.Add(new PropertyDependencyBag(kvp.Value, effectrotationNode.Dependencies));
                    }
                }

                if (effectindexNode != null) {
                    //create index property for all effects                    
                    var effIndexProps = _effectLists
                        .Where(c => !c.Key.EqualsIgnoreCase("open", true) && c.Value.Count > 0)
                        .Where(c => !_effectIndexProperties.ContainsKey(c.Key + INDEX_SUFFIX))
                        .Select(c => c.Key);
                    if (effIndexProps.Any()) {

                        // Same filtering as for rotation, using index sub-values.
                        if (!effectindexNode.HasHandlerValues(EHandlerValueType.ALL, null)) {
                            var vals = getPossibleValues(EHandlerValueType.ALL).ToList();
                            effIndexProps = effIndexProps.Where(c => vals.Any(d => d.Type.EqualsIgnoreCase(c, true))) //only those where effects exist
                                .Where(c => vals.FirstOrDefault(d => d.Type.EqualsIgnoreCase(c, true)).getSubValues(effectindexNode.HandlerName).NotEmpty()); //only those where index exists
                        }

                        foreach (var s in effIndexProps) {
                            String name = s + INDEX_SUFFIX;

                            try {
                                pt = (EPropertyType)Enum.Parse(typeof(EPropertyType), name, true);
                            } catch {
                                // Falls back to RING_INDEX when "typeindex" matches no enum
                                // member.
                                pt = EPropertyType.RING_INDEX;
                            }

                            ItemIndexProperty p = new ItemIndexProperty(ParentBeam, name.ToCamelcase(), s, pt, EffectIndex);
                            _effectIndexProperties[name] = p;
                        }
                    }
                    foreach (KeyValuePair<string, IEffectRotationOrIndexProperty> kvp in _effectIndexProperties) {
                        propsN.Add(new PropertyDependencyBag(kvp.Value, effectindexNode.Dependencies));
                    }
                }

                return propsN;
            }
        }

        /// <summary>
        /// SI properties switch between the type's first effect and the first open caption; MS
        /// properties list the first open effect followed by the type's effects. Rotation and index
        /// use the nested handler's numeric type, or null without one.
        /// </summary>
        protected override IPropertyType getPropTypeInstance(IDeviceProperty prop) {
            if (prop is IEffectProperty) {
                IEffectProperty type = (IEffectProperty)prop;
                List<DeviceEffect> open = _effectLists["open"];
                List<DeviceEffect> cur = _effectLists[type.EffectType];
                if (prop is EffectPropertySI)
                    return new SwitchedIntensityType(cur[0].Caption, open[0].Caption);
                else if (prop is EffectPropertyMS)
                    return new DeviceEffectType(cur.Prepend(open[0]));
            } else if (prop is ItemRotationProperty) {
                if (effectrotationNode != null)
                    return effectrotationNode.getTypeInstance<LumosDouble>();
            } else if (prop is ItemIndexProperty) {
                if (effectindexNode != null)
                    return effectindexNode.getTypeInstance<LumosDouble>();
            }

            return null;
        }


        #endregion

        #region helpers

        /// <summary>
        /// A single type is wrapped into an array; a null type means no type filter.
        /// </summary>
        private IEnumerable<DMXRangeWithDiscreteValue> getPossibleValues(EHandlerValueType handlerType, string type, HALHandleContext ctx = null) {
            return getPossibleValues(handlerType, type != null ? new[] { type } : null, ctx);
        }

        /// <summary>
        /// Collects this handler's values together with its nested handlers' values, keeping only
        /// discrete ranges.
        /// </summary>
        private IEnumerable<DMXRangeWithDiscreteValue> getPossibleValues(EHandlerValueType handlerType, string[] types = null, HALHandleContext ctx = null) {
            return getNestedHandlerValues(this, handlerType, typeof(DMXRangeWithDiscreteValue), ctx, types).Cast<DMXRangeWithDiscreteValue>();
        }

        #endregion

        #region methods to override

        protected override ENestedHandlerUsage InitializeNested {
            get { return ENestedHandlerUsage.BEFORE; }
        }

        protected override IDeviceProperty SingleHandleProperty {
            get { return null; }
        }

        #endregion

        /// <summary>
        /// Groups ranges whose value is a DeviceEffect by lowercase type, skipping duplicates by
        /// Equals and keeping range order.
        /// </summary>
        private void createEffectsList() {
            foreach (DMXRangeWithDiscreteValue s in getPossibleValues(EHandlerValueType.ALL)) {
                if (s.Value is DeviceEffect) {
                    String effecttype = s.Type.ToLowerInvariant();
                    if (!_effectLists.ContainsKey(effecttype))
                        _effectLists[effecttype] = new List<DeviceEffect>();
                    DeviceEffect v = (DeviceEffect)s.Value;
                    if (!_effectLists[effecttype].Contains(v))
                        _effectLists[effecttype].Add(v);
                }
            }
        }

        /// <summary>
        /// Passed to every created effect and to the rotation and index handlers and properties.
        /// </summary>
        protected abstract int EffectIndex { get; }

        /// <summary>
        /// Called once per effect type in PropHandleProperties with that type's effect list and
        /// resolved property type.
        /// </summary>
        protected abstract IEffectProperty CreateEffectProperty(String effectType, List<DeviceEffect> effects, EPropertyType type);
    }
}
