/*
 * Handles a DMX channel whose ranges each carry a named raw type, exposing them as one
 * RawProperty. parseXmlNode validates the node, collects the distinct lower-cased type names into
 * _hasValuesRawTypes and sets unset "open" steps to 0. PossibleRawTypes, the property and its
 * RawType are all built from that list, so parsing must come first. At run time, handleRawValue
 * accepts a Raw value, resolves its type against the list and lets handlePropValue map the number
 * onto that type's ranges.
 */
using LumosLIB.Tools.I18n;
using org.symefen.lumos.Kernel.DeviceProperties;
using org.symefen.lumos.Kernel.Exceptions;
using org.symefen.lumos.Kernel.PropertyType;
using LumosLIB.Kernel.Log;
using LumosLIB.Tools;

using System.Collections.Generic;
using System.Xml;
using System;
using System.Linq;

namespace org.symefen.lumos.Kernel.HAL.Handler
{
    internal sealed class RawDMXRangesHandlerNode : AbstractRangesHandlerNode
    {
        private RawProperty _rawProperty;
        private RawDMXRangesHandlerNode() : base(0,255,EAddDefaultRangeType.NO_NESTED_HANDLERS, EZeroValueHandling.NORMAL, EDependencyBlockType.BY_TIMESTAMP)
        {
            this.RequireValues = ERequiresValues.ONE; 
        }
        private const string OPEN_TYPE = "open";
        
        private readonly List<string> _hasValuesRawTypes = new List<string>();

        public Raw RawValue { get; private set; }

        public string Name { get; private set; }

        public override string HandlerName => string.IsNullOrWhiteSpace(Name) ? base.HandlerName : base.HandlerName + "-" + Name;

        
        /// <summary>
        /// Yields nothing, so this handler reports no ranges for checking.
        /// </summary>
        protected override IEnumerable<SupportedRanges> CheckedRanges
        {
            get
            {
                yield break;
            }
        }

        protected override PropertyHandlerWorker getPropertyWorker(IDeviceProperty prop)
        {
            if (prop is RawProperty) return handleRawValue;
            return null;
        }

        private bool handleRawValue(HALHandleContext ctx)
        {
            var raw = ctx.Value as Raw;
            if (raw == null) return false;
            var type = raw.Type;

            // Type names are compared lower-cased. An unknown type is rejected when
            // HALSettings.FixedRawTypes is set. Otherwise it is replaced by the first possible
            // type, index 0 in parse order, and type becomes null if the list is empty.
            if (type != null && !_hasValuesRawTypes.Contains(type.Caption.ToLowerInvariant()))
            {
                if (HALSettings.FixedRawTypes) return false;
                type = PossibleRawTypes.FirstOrDefault();
            }
            // The one-name list narrows the lookup to that type's ranges; with a null type, null
            // is passed instead.
            var realValue = handlePropValue(raw.Value, ctx, type != null ? new[] { type.Caption.ToLowerInvariant() } : null);
            
            if (realValue.HasValue)
            {
                // The stored value carries the resolved type, which after the fallback may differ
                // from the incoming one.
                RawValue = new Raw { Value = realValue.Value, Type = type };
                ctx.AddHandleBag(this.CreateOneItem(ctx.Property, RawValue));
                return true;
            }
            return false;
        }

        public override void parseXmlNode(XmlNode ddfnode)
        {
            base.parseXmlNode(ddfnode);


            // A DMXOffset of -1 is treated as a missing dmxchannel attribute.
            if (this.DMXOffset== -1)
                throw XmlParseExceptionFactory.MissingAttribute("dmxchannel",ddfnode);

            var name = ddfnode.GetAttributeIgnoreCase("name");
            if (!string.IsNullOrWhiteSpace(name))
            {
                Name = name;
            }
            else
                throw XmlParseExceptionFactory.MissingAttribute("name", ddfnode);


            var possibleValues = getPossibleValues(EHandlerValueType.ALL).ToList();
            
            //check if types for all DMXRanges are specified. Otherwise missing properties are inherited by further 
            //less specified DMXRanges and an exception is thrown
            var typesNotDefinedIngX = possibleValues.Where(c => string.IsNullOrWhiteSpace(c.Type));

            if (typesNotDefinedIngX.NotEmpty())
            {
                // The node and every untyped value node are reported together in one exception.
                throw XmlParseExceptionFactory.MissingAttribute("type", typesNotDefinedIngX.Select(c => c.BaseNode).Prepend(ddfnode).ToArray());
            }


            // Values typed "open", in any letter case, must be zero. A range with a non-zero
            // bound, or a discrete value that is set and not 0, makes the parse fail.
            var invalidRawValues = possibleValues.Where(c => OPEN_TYPE.EqualsIgnoreCase(c.Type, true))
                                     .WhereForType<AbstractValue, DMXRangeWithValueRange>(c => c.MinValue != 0 || c.MaxValue != 0)
                                     .WhereForType<AbstractValue, DMXRangeWithDiscreteValue>(c => c.Value != null && !Equals(c.Value, 0d));

            if (invalidRawValues.NotEmpty())
            {
                throw new XmlParseException(Translatable._("There are \"{0}\" range / step values with Value != 0 specified in the Node \"{1}\"", OPEN_TYPE, ddfnode.Name), invalidRawValues.Select(c => c.BaseNode).Prepend(ddfnode).ToArray());
            }

            var rawTypes = possibleValues.Select(c => c.Type).NotNullOrEmpty().Select(c => c.ToLowerInvariant()).Distinct();

            // The type list is rebuilt on every parse, so parsing again never leaves stale types;
            // each type name is kept once, in the order it first appears.
            _hasValuesRawTypes.Clear();
            _hasValuesRawTypes.AddRange(rawTypes);

            //set raw open to 0
            possibleValues.OfType<DMXRangeWithDiscreteValue>().Where(c => OPEN_TYPE.EqualsIgnoreCase(c.Type, true) && c.Value == null)
                    .ForEach(c => c.Value = 0d, false);
        }
        

        protected override List<PropertyDependencyBag> PropHandleProperties
        {
            get
            {
                // The property is created once on first access and reused, so Name and the type
                // list at that moment fix it. Each call still returns a new list.
                if (_rawProperty == null)
                {
                    _rawProperty = new RawProperty(this.ParentBeam,Name, PossibleRawTypes.MoreThen(1,false));
                }
                return new List<PropertyDependencyBag>{ new PropertyDependencyBag(_rawProperty, getDependencies()) };
            }
        }

        protected override IPropertyType getPropTypeInstance(IDeviceProperty prop)
        {
            if (prop is RawProperty)
            {
                var vals = PossibleRawTypes.ToArray();
                // The default is DefaultVal, else 0 if the range includes 0, else MinValue. For
                // example, MinValue 10 and MaxValue 200 give 10, while -5 to 5 gives 0.
                var rawValue = new Raw { Value = DefaultVal ?? ( MinValue <= 0 && MaxValue >= 0 ? 0 : MinValue) };
                var retVal = new RawType(MinValue, MaxValue, rawValue, vals);
                return retVal;
            }

            return null;
        }

        protected override IDeviceProperty SingleHandleProperty => _rawProperty;

        /// <summary>
        /// Each ID is the name's position in _hasValuesRawTypes, so IDs follow the order in which
        /// types first appeared during parsing.
        /// </summary>
        public IEnumerable<EnumString> PossibleRawTypes => _hasValuesRawTypes.Select((c, i) => new EnumString(c.ToCamelcase(), i));
    }
}
