/*
 * Represents a DMX range that stands for one discrete value. The XML constructor reads that value
 * from a DDF node's val or value attribute as a number or a boolean, and a second constructor
 * takes an object and range type directly. Min and Max both report that single value, so callers
 * expecting a span see a zero-width one. Its DMX output is requested from getDMXValue at position
 * 0.5 whatever input is passed. ValueFactory registers this class under the element name step.
 */
using LumosLIB.Kernel.Log;
using LumosLIB.Tools;
using org.symefen.lumos.Kernel.DeviceProperties;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;

namespace org.symefen.lumos.Kernel.HAL.Handler
{
    public class DMXRangeWithDiscreteValue : GenericDMXRange
    {
        private static readonly ILumosLog log = LumosLogger.getInstance<DMXRangeWithDiscreteValue>();

        public static readonly string VAL_ATTRIBUTE = "val";
        public static readonly string VALUE_ATTRIBUTE = "value";

        public DMXRangeWithDiscreteValue(XmlNode valueNode) : base(valueNode, EUserDefinedValueType.NONE)
        {
            // Invalid Attributes...
            var invalidAttributes = DMXRangeWithValueRange.ValueRangeAttributes
                .Where(c => !String.IsNullOrWhiteSpace(valueNode.GetAttributeIgnoreCase(c))).ToArray();
            // Value-range attributes on a discrete node are only logged as an error, not rejected,
            // so loading continues and this class ignores them.
            if (invalidAttributes.NotEmpty())
                log.Error("Illegal use of Attributes \"{0}\" in XmlNode {1}. This DDF might not be loaded in a future Version!",
                    invalidAttributes.Implode(","), valueNode.GetSelfAndParentsString());


            // The val attribute takes precedence, and value is read only when val is missing or
            // empty; both lookups ignore the case of the attribute name.
            var val = valueNode.GetAttributeIgnoreCase(DMXRangeWithDiscreteValue.VAL_ATTRIBUTE);
            if (String.IsNullOrEmpty(val))
                val = valueNode.GetAttributeIgnoreCase(DMXRangeWithDiscreteValue.VALUE_ATTRIBUTE);
            if (!String.IsNullOrEmpty(val))
            {
                // The raw text is kept as StringValue even when neither the numeric nor the
                // boolean conversion succeeds, in which case Value stays null.
                this.stringValue = val;
                var valTrimmedUnits = ShittyUserInputTools.RemoveTrailingUnits(StringValue);
                // Trailing units are stripped only for this numeric test; the conversion below
                // starts again from StringValue and does its own comma and unit handling with
                // valueNode passed along.
                if (valTrimmedUnits.IsNumeric())
                {
                    var val_conv = GenericDMXRange.ConvertCommaToDotBecauseOfStupidUserEntryAndRemoveTrailingUnit(StringValue, valueNode);
                    var convVal = val_conv.TryConvertToDouble();
                    // A failed double conversion leaves Value null rather than throwing.
                    if (convVal != null)
                        Value = (convVal.Value);
                }
                else
                {
                    // Non-numeric text falls back to a boolean parse, so text such as true yields
                    // a bool Value instead of a double.
                    var boolConv = StringValue.TryConvertToBool();
                    if (boolConv != null)
                        Value = (boolConv.Value);
                }
            }

            // Handling of ofxml preset children
            if (Value == null)
            {
                // A node with no usable value whose Type is stop, in any letter case, gets 0.0; a
                // null or empty Type is compared without error and leaves Value null.
                if ("stop".EqualsIgnoreCase(Type, allowNullAndEmpty: true))
                    Value = 0.0;
            }
        }

        /// <summary>
        /// No text form exists here, so StringValue is null and Value is stored exactly as given,
        /// of any type.
        /// </summary>
        public DMXRangeWithDiscreteValue(Object value, EDMXRangeType type) : base(type)
        {
            this.stringValue = null;
            this.value = value;
        }

        /// <summary>
        /// Lists the attribute names the XML constructor reads, in the same order of precedence.
        /// </summary>
        public static IEnumerable<string> DiscreteValueAttributes
        {
            get
            {
                yield return DMXRangeWithDiscreteValue.VAL_ATTRIBUTE;
                yield return DMXRangeWithDiscreteValue.VALUE_ATTRIBUTE;
            }
        }

        /// <summary>
        /// Min and Max both return Value, so the range is a single point, and both are null when no
        /// value was parsed.
        /// </summary>
        public override Object Min
        {
            get
            {
                return Value;
            }
        }

        public override Object Max
        {
            get
            {
                return Value;
            }
        }

        private Object value;
        private readonly String stringValue;

        public Object Value
        {
            get
            {
                return value;
            }
            set
            {
                this.value = value;
            }
        }

        public override String StringValue
        {
            get
            {
                return stringValue;
            }
        }

        /// <summary>
        /// This class never sets this flag itself; it is only a settable property.
        /// </summary>
        public bool StringValueInvalid { get; set; }

        public override Object getUserDefinedValue(EUserDefinedValueType type)
        {
            // They have no userdefined value types
            return null;
        }

        /// <summary>
        /// Does nothing, consistent with getUserDefinedValue always returning null.
        /// </summary>
        public override void setUserDefinedValue(Object newValue, EUserDefinedValueType type)
        {

        }

        /// <summary>
        /// The value argument is ignored and getDMXValue is always asked for position 0.5, so every
        /// input maps to the same output.
        /// </summary>
        protected override Object getValue(Object value, EValueOptions options)
        {
            return this.getDMXValue(0.5, options);
        }
    }
}
