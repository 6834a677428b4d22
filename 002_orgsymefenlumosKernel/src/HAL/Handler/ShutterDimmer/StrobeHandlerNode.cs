/*
 * Handles a strobe property from a device definition node, which may hold nested type and duration
 * child handlers, and turns incoming Strobe values into handle bags. parseXmlNode must run first:
 * it builds the set of strobe types that have both a minimum and a maximum, and handleStrobeValue,
 * getPropTypeInstance and PossibleStrobeTypes all read that set. strobeProperty is built lazily by
 * PropHandleProperties and then reused by SingleHandleProperty and getNestedProperty. Dependencies
 * of the nested type and duration nodes are merged into this node's own dependencies and
 * dependency ownership.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using org.symefen.lumos.Kernel.DeviceProperties;
using org.symefen.lumos.Kernel.DeviceProperties.Base;
using org.symefen.lumos.Kernel.Exceptions;
using org.symefen.lumos.Kernel.PropertyType;
using LumosLIB.Kernel.Log;
using LumosLIB.Tools;

namespace org.symefen.lumos.Kernel.HAL.Handler.ShutterDimmer
{
    internal sealed class StrobeHandlerNode : AbstractRangesHandlerNode
    {
        private static readonly ILumosLog log = LumosLogger.getInstance(typeof (StrobeHandlerNode));
        private const string OPEN_TYPE = "open";
        /// <summary>
        /// Lower-cased type captions of ranges with both Min and Max set, excluding "open"; the
        /// enumeration order of this set gives the indices in PossibleStrobeTypes.
        /// </summary>
        private readonly HashSet<string> _hasValuesStrobeTypes = new HashSet<string>();
        private RangesHandlerNode _durationNode;
        private StrobeTypeHandlerNode _typeNode;
        /// <summary>
        /// Created on the first read of PropHandleProperties; getNestedProperty dereferences it
        /// with no null check, so it relies on that read having happened.
        /// </summary>
        private StrobeProperty strobeProperty;

        private StrobeHandlerNode() :
            base(EZeroValueHandling.RELEASE, EDependencyBlockType.BY_TIMESTAMP)
        {
            RequireValues =
                ERequiresValues.ONE |
                ERequiresValues.MIN_SET |
                ERequiresValues.MAX_SET;
        }

        public Strobe StrobeValue { get; private set; }

        protected override IEnumerable<SupportedRanges> CheckedRanges
        {
            get
            {
                yield return SupportedRanges.CreateError(0, 50);
                yield return SupportedRanges.CreateDebug(0, 25);
            }
        }

        public override void parseXmlNode(System.Xml.XmlNode ddfnode)
        {
            // The "strobo" node name is still accepted and parsed normally; it only logs a
            // warning.
            if (ddfnode.Name.ToLowerInvariant().Equals("strobo")) log.Warn("You are using the \"strobo\" property in at least one ddf. Consider using the \"strobe\" property, because \"strobo\" is obsolete and may be removed in future versions!");
            base.parseXmlNode(ddfnode);
            foreach (var node in ddfnode.ChildNodes.GetChildNodes())
            {
                AbstractRangesHandlerNode tmp = null;
                string nodeName = node.Name.ToLowerInvariant();

                switch (nodeName)
                {
                    case "strobetype":
                    case "type":
                        // Both spellings of each child map to the same field, so "type" followed
                        // by "strobetype" throws as a duplicate.
                        if (_typeNode != null)
                            throw XmlParseExceptionFactory.NodeAlreadyDefined("Strobetype", node);
                        tmp = _typeNode = StrobeTypeHandlerNode.getDefaultInstance();
                        tmp.HandlerName = nodeName;
                        break;
                    case "strobeduration":
                    case "duration":
                        if (_durationNode != null)
                            throw XmlParseExceptionFactory.NodeAlreadyDefined("Strobeduration", node);
                        tmp = _durationNode = new RangesHandlerNode(EZeroValueHandling.NORMAL, EDependencyBlockType.BY_TIMESTAMP);
                        tmp.HandlerName = nodeName;
                        break;
                }

                if (tmp != null)
                {
                    // The child is registered as nested before it parses its own node, and
                    // SetHelperHandler runs only after that parse.
                    AddNestedHandler(tmp);
                    tmp.parseXmlNode(node);
                    tmp.SetHelperHandler();
                }
            }

            // Cleared so a second parse does not keep types from an earlier definition.
            _hasValuesStrobeTypes.Clear();
            
            // Example: ranges typed "Linear" (min and max), "Open" (min and max) and "Random" (no
            // max) leave only "linear" in the set.
            var caps =
                getPossibleValues(EHandlerValueType.ALL).Where(c => c.Min != null && c.Max != null).Select(c => c.Type)
                    .NotNullOrEmpty().Where(c => !OPEN_TYPE.EqualsIgnoreCase(c)).Select(c => c.ToLowerInvariant());

            _hasValuesStrobeTypes.AddRange(caps);
            
            // Discrete-value ranges of the open type are forced to the value 0.
            getPossibleValues(EHandlerValueType.ALL, OPEN_TYPE).OfType<DMXRangeWithDiscreteValue>().ForEach(c => c.Value = 0.0);
            
            // Without any typed range that has min and max the definition is rejected; the strobe
            // node is passed first, then the base node of every range.
            if (_hasValuesStrobeTypes.Empty())
            {
                var nodes = getPossibleValues(EHandlerValueType.ALL).Select(c => c.BaseNode).Prepend(ddfnode).ToArray();
                throw XmlParseExceptionFactory.RangeStepMissing(nodes, "linear", "random", "...");
            }
        }

        protected override PropertyHandlerWorker getPropertyWorker(IDeviceProperty prop)
        {
            if (prop is StrobeProperty) return handleStrobeValue;

            return null;
        }


        /// <summary>
        /// Chooses the type in three steps: the requested type if it has values; otherwise, unless
        /// the setting is Fixed, the default strobe type; if that has no values either, and the
        /// setting is not Default, the first possible type. Returns false whenever no step
        /// succeeds.
        /// </summary>
        private bool handleStrobeValue(HALHandleContext ctx)
        {
            var val = ctx.Value as Strobe;
            if (val == null) return false;

            var type = val.Type;
            
            if (!_hasValuesStrobeTypes.Contains(type.Caption.ToLowerInvariant()))
            {
                EFixedStrobeType fixedStrobeType = HALSettings.FixedStrobeTypes;

                if (fixedStrobeType == EFixedStrobeType.Fixed) return false;

                type = Strobe.DEFAULT_STROBE_TYPE;

                if (!_hasValuesStrobeTypes.Contains(type.Caption.ToLowerInvariant()))
                {
                    if (fixedStrobeType == EFixedStrobeType.Default) return false;

                    type = PossibleStrobeTypes.FirstOrDefault();

                    if (type == null) return false;
                }
            }

            // The speed is mapped through the ranges of the chosen type together with the open
            // type; a null result stores nothing and returns false.
            var speed = handlePropValue(val.Speed, ctx, type.Caption.ToLowerInvariant(), OPEN_TYPE);

            if (speed.HasValue)
            {
                var newVal = new Strobe {Speed = speed.Value, Type = type};

                // Duration is carried over only when the input has one and a duration node was
                // parsed; otherwise the new value has no duration.
                if (val.Duration.HasValue && _durationNode != null)
                {
                    newVal.Duration = _durationNode.handlePropertyValue(val.Duration.Value, ctx);
                }

                // The value that was added to the context is also kept in StrobeValue.
                StrobeValue = newVal;

                ctx.AddHandleBag(CreateOneItem(ctx.Property, newVal));
                return true;
            }

            return false;
        }

        protected override List<PropertyDependencyBag> PropHandleProperties
        {
            get
            {
                if (strobeProperty == null)
                {
                    // Built once, from the possible type count checked with MoreThen(1) and
                    // whether a duration node exists; later changes to those are not reflected.
                    strobeProperty = new StrobeProperty(ParentBeam, PossibleStrobeTypes.MoreThen(1), _durationNode != null);
                }

                return new List<PropertyDependencyBag> {new PropertyDependencyBag(strobeProperty, getDependencies())};
            }
        }

        protected override bool setDependencyOwnerHook(String dependend)
        {
            // Ownership is forwarded to each nested node that lists the dependency, but only the
            // base result is returned.
            var has = base.setDependencyOwnerHook(dependend);

            if (_durationNode != null && _durationNode.Dependencies.Contains(dependend))
                _durationNode.setDependencyOwner(dependend);

            if (_typeNode != null && _typeNode.Dependencies.Contains(dependend))
                _typeNode.setDependencyOwner(dependend);

            return has;
        }

        public override IDevicePropertyBase getNestedProperty(HALHandleContext parentContext, IPropertyHandlerNode nestedHandler)
        {
            if (nestedHandler == _typeNode) return strobeProperty.StrobeType;
            if (nestedHandler == _durationNode) return strobeProperty.StrobeDuration;
            return base.getNestedProperty(parentContext, nestedHandler);
        }

        protected override IPropertyType getPropTypeInstance(IDeviceProperty prop)
        {
            if (prop is StrobeProperty)
            {
                // Speed limits are folded over all valued types, e.g. linear 1..10 and random
                // 2..20 give 1 and 20. parseXmlNode rejects an empty set, so after a successful
                // parse these seed values are replaced.
                var minSpeed = double.MaxValue;
                var maxSpeed = double.MinValue;
                
                foreach (var possibleStrobeType in _hasValuesStrobeTypes)
                {
                    minSpeed = Math.Min(minSpeed, getMinValue(possibleStrobeType));
                    maxSpeed = Math.Max(maxSpeed, getMaxValue(possibleStrobeType));
                }

                // Strobe values are created here by implicit conversion from the double speeds.
                Strobe minVal = minSpeed;
                Strobe maxVal = maxSpeed;
                double? minDuration = null, maxDuration = null;

                if (_durationNode != null)
                {
                    minDuration = _durationNode.MinValue; 
                    maxDuration = _durationNode.MaxValue;
                }
                
                var strobe = new StrobeType(minVal, maxVal, minDuration, maxDuration, PossibleStrobeTypes.ToArray());
                return strobe;
            }

            return null;
        }

        protected override IDeviceProperty SingleHandleProperty
        {
            get
            {
                return strobeProperty;
            }
        }

        protected override IEnumerable<string> getDependencies()
        {
            var def = base.getDependencies();

            // Without nested nodes the base list is returned as is, without Distinct.
            if (_typeNode == null && _durationNode == null) return def;

            if (_typeNode != null) def = def.Concat(_typeNode.Dependencies);
            if (_durationNode != null) def = def.Concat(_durationNode.Dependencies);

            // Distinct removes names shared by the base, the type node and the duration node.
            return def.Distinct();
        }

        protected override bool ValueSkipPossible(string handlerName, string toSkipName)
        {
            // Skipping between the type and duration handlers is decided here only when both
            // exist; any other pair goes to the base class.
            if (_typeNode != null && _durationNode != null)
            {
                if (string.Equals(handlerName, _typeNode.HandlerName) && string.Equals(toSkipName, _durationNode.HandlerName))
                {
                    // The type handler may skip the duration handler only if duration has
                    // dependencies and they do not overlap the type dependencies, or the base
                    // dependencies when type has none.
                    if (_durationNode.Dependencies.Empty()) return false;
                    if (_typeNode.Dependencies.Empty()) return _durationNode.Dependencies.Intersect(base.getDependencies()).Empty();
                    return _durationNode.Dependencies.Intersect(_typeNode.Dependencies).Empty();
                }

                if (string.Equals(handlerName, _durationNode.HandlerName) && string.Equals(toSkipName, _typeNode.HandlerName))
                {
                    // Mirror of the case above with the roles of type and duration swapped.
                    if (_typeNode.Dependencies.Empty()) return false;
                    if (_durationNode.Dependencies.Empty()) return _typeNode.Dependencies.Intersect(base.getDependencies()).Empty();
                    return _typeNode.Dependencies.Intersect(_durationNode.Dependencies).Empty();
                }
            }
            return base.ValueSkipPossible(handlerName, toSkipName);
        }

        public IEnumerable<EnumString> PossibleStrobeTypes
        {
            // Recomputed on each read: every stored caption goes through ToCamelcase and gets its
            // position in the set as index.
            get { return _hasValuesStrobeTypes.Select((c, i) => new EnumString(c.ToCamelcase(), i)); }
        }
    }
}
