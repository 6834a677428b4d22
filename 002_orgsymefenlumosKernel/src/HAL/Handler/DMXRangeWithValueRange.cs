using System;
using org.symefen.lumos.Kernel.Exceptions;
using System.Collections.Generic;
using System.Xml;
using LumosLIB.Kernel.Log;
using LumosLIB.Tools;
using System.Xml.Linq;
using System.Linq;
using System.Globalization;

namespace org.symefen.lumos.Kernel.HAL.Handler {
    public class DMXRangeWithValueRange : GenericDMXRange {
        private static readonly ILumosLog log = LumosLogger.getInstance<DMXRangeWithValueRange>();

        //Constants
        private static readonly string RANGE_ATTRIBUTE = "range";
        private static readonly string MIN_VAL_ATTRIBUTE = "minval";
        private static readonly string MIN_VALUE_ATTRIBUTE = "minvalue";
        private static readonly string MAX_VAL_ATTRIBUTE = "maxval";
        private static readonly string MAX_VALUE_ATTRIBUTE = "maxvalue";

        //Class Members
        private double minValue;
        private double maxValue;
        private double? userDefinedMin = null;
        private double? userDefinedMax = null;

        public DMXRangeWithValueRange(XmlNode ddfnode) : base(ddfnode, EUserDefinedValueType.BOTH) {
            //Check illegal Attributes for DDF Support
            var illegalAttributes = DMXRangeWithDiscreteValue.DiscreteValueAttributes.Where(c => !string.IsNullOrWhiteSpace(ddfnode.GetAttributeIgnoreCase(c))).ToArray();
            // Discrete value attributes on a value range entry only log an error, and the entry is
            // still loaded.
            if(illegalAttributes.NotEmpty()) log.Error("Illegal use of Attributes \"{0}\" in XmlNode {1}. This DDF might not be loaded in a future Version!", illegalAttributes.Implode(","), ddfnode.GetSelfAndParentsString());

            // Defaults apply when neither "range" nor any min/max attribute is present, or when
            // only one bound is given and the other keeps its default.
            MinValue = 0;
            MaxValue = 100;
            // Stays null when no value attribute is found at all, so IsMinMaxSet is null too and
            // callers cannot tell which form was meant.
            IsRangeSet = null; //Value is unset

            var rangeValue = ddfnode.GetAttributeIgnoreCase(RANGE_ATTRIBUTE);
            if(string.IsNullOrEmpty(rangeValue)) {
                //The Specification states also that both "minval" & "maxval" must be set if the channel is sigend
                //but we don't support that atm. This means both must be set, when only one of them is set we set
                //min/maxvalue according to it.

                // Get min values
                bool foundvalues = false; //check if at least one value has been set
                // "minval" wins over "minvalue" when both are present; the error names "minval"
                // whichever attribute was read.
                rangeValue = ddfnode.GetAttributeIgnoreCase(MIN_VAL_ATTRIBUTE);
                if(string.IsNullOrEmpty(rangeValue)) {
                    rangeValue = ddfnode.GetAttributeIgnoreCase(MIN_VALUE_ATTRIBUTE);
                }
                if(!string.IsNullOrEmpty(rangeValue)) {
                    var s = ConvertCommaToDotBecauseOfStupidUserEntryAndRemoveTrailingUnit(rangeValue, ddfnode);

                    try {
                        this.MinValue = Convert.ToDouble(s, CultureInfo.InvariantCulture);
                    } catch(Exception) {
                        throw XmlParseExceptionFactory.InvalidAttribute(MIN_VAL_ATTRIBUTE, rangeValue, ddfnode); ;
                    }
                    foundvalues = true;
                }
                // Get max values
                rangeValue = ddfnode.GetAttributeIgnoreCase(MAX_VAL_ATTRIBUTE);
                // "maxval" wins over "maxvalue" when both are present, mirroring the min lookup.
                if(string.IsNullOrEmpty(rangeValue)) {
                    rangeValue = ddfnode.GetAttributeIgnoreCase(MAX_VALUE_ATTRIBUTE);
                }
                if(!string.IsNullOrEmpty(rangeValue)) {
                    var s = ConvertCommaToDotBecauseOfStupidUserEntryAndRemoveTrailingUnit(rangeValue, ddfnode);
                    try {
                        this.MaxValue = Convert.ToDouble(s, CultureInfo.InvariantCulture);
                    } catch(Exception) {
                        throw XmlParseExceptionFactory.InvalidAttribute(MAX_VAL_ATTRIBUTE, rangeValue, ddfnode); ;
                    }
                    foundvalues = true;
                }

                // Only a warning: loading continues with the swapped bounds, and getValue will
                // then reject every value.
                if(this.MaxValue < this.MinValue) {
                    var location = ddfnode.GetSelfAndParentsString();
                    log.Warn("Min and Max Value in DDF are swapped (Max < Min). This leads to unexpected behaviour. " +
                    "Invert DMX Min / Max if required: Location: {0}", location);
                }

                // Set IsRangeSet to false if one of the 2 values has been found. This means we should not assume a centered nature of the max value!
                if(foundvalues) {
                    // Set even when only one bound was given, so a lone bound is still treated as
                    // min/max form and not as a centered span.
                    IsRangeSet = false;
                }
            } else {
                //get Value from range form -2ty til 2ty.
                try {
                    var s = ConvertCommaToDotBecauseOfStupidUserEntryAndRemoveTrailingUnit(rangeValue, ddfnode);
                    var value = Convert.ToDouble(s, CultureInfo.InvariantCulture);
                    if(value < 0) {
                        value = Math.Abs(value);
                        //User Faulty ddf to range = value = range * -1
                        var location = ddfnode.GetSelfAndParentsString();
                        // Negative ranges are accepted and flipped to their magnitude rather than
                        // rejected, so range="-20" behaves like range="20" and only leaves a
                        // warning in the log.
                        log.Warn("Range Value in DDF is negative, has to be positive. Correcting that for you! Wrong: {0}. Right: {1}. Location: {2}", s, value, location);
                    }
                    // The span is centered on zero: range="20" gives Min -10 and Max 10, so a
                    // value of 0 maps to the middle of the DMX span.
                    MinValue = -value / 2;
                    MaxValue = value / 2;
                } catch(Exception) {
                    throw XmlParseExceptionFactory.InvalidAttribute(RANGE_ATTRIBUTE, rangeValue, ddfnode); ;
                }
                IsRangeSet = true; //IsRangeSet is true -> Max val is centered at half value!
            }
        }


        /// <summary>
        /// Built from code rather than a DDF, so it always counts as min/max form.
        /// </summary>
        public DMXRangeWithValueRange(double minVal, double maxVal, EDMXRangeType type) : base(type) {
            this.MinValue = minVal;
            this.MaxValue = maxVal;
            this.IsRangeSet = false;
        }

        /// <summary>
        /// Lists every attribute this class reads, so other range types can spot them as illegal
        /// the way this class checks the discrete ones.
        /// </summary>
        public static IEnumerable<string> ValueRangeAttributes {
            get {
                yield return MIN_VAL_ATTRIBUTE;
                yield return MAX_VAL_ATTRIBUTE;
                yield return MIN_VALUE_ATTRIBUTE;
                yield return MAX_VALUE_ATTRIBUTE;
                yield return RANGE_ATTRIBUTE;
            }
        }

        /// <summary>
        /// Returns the Minimum Value.
        /// </summary>
        public override object Min {
            get {
                return MinValue;
            }
        }

        /// <summary>
        /// Returns weather or not the range was configured using the bilateral "range" tag.
        /// Assuming this range is used to define X, -X for negativ and positive values, centered at 0 for negativ -> positive value change.
        /// ValueRange (not this value) should then be halfed when calculating percentages
        /// </summary>
        public bool? IsRangeSet { get; private set; }

        /// <summary>
        /// Returns weather or not the range was configured using the unilateral "min/maxval" tags.
        /// </summary>
        public bool? IsMinMaxSet {
            get {
                var value = this.IsRangeSet;
                // Inverse of IsRangeSet, keeping null when neither form was found.
                return value == null ? null : new bool?(!value.Value);
            }
        }

        public double MinValue {
            get {
                // A user override replaces the DDF bound, and the stored DDF value is kept so
                // clearing the override is not possible here but the original stays intact.
                return this.userDefinedMin == null ? this.minValue : (double)this.userDefinedMin;
            }
            private set {
                this.minValue = value;
            }
        }

        /// <summary>
        /// Returns the Maximum Value.
        /// </summary>
        public override object Max {
            get {
                return MaxValue;
            }
        }

        public double MaxValue {
            get {
                return this.userDefinedMax == null ? this.maxValue : (double)this.userDefinedMax;
            }
            private set {
                this.maxValue = value;
            }
        }

        public double ValueRange {
            get {
                // Can be zero when Min equals Max; then only the exact bound is accepted and the
                // special cases in getValue avoid dividing by it.
                return this.MaxValue - this.MinValue;
            }
        }

        public override string StringValue {
            get {
                return this.Min + "/" + this.Max;
            }
        }

        protected override object getValue(object ovalue, EValueOptions options) {
            double ddouble = Convert.ToDouble(ovalue, CultureInfo.InvariantCulture);
            // Bounds include user overrides, so a value is checked against the overridden span,
            // not the one read from the DDF.
            if(ddouble > this.MaxValue || ddouble < this.MinValue) {
                throw new ValueOutOfRangeException("Value is not between Min / Max Value [" + MinValue + "|" + MaxValue + "]: " + ddouble, ddouble);
            }

            double normalized;
            // Exact bounds get exactly 0 and 1 so the ends of the DMX span are hit without
            // floating point drift from the division below.
            if(ddouble == MaxValue) //special case for single-byte DMX where we need
            {
                normalized = 1;
            } else if(ddouble == MinValue) {
                // Set Normalized to 0 in case DMXValue equals minimum
                normalized = 0;
            } else //General case for Mutlibyte DMX where we normalize on a 0 -> 1 basis
              {
                // Example: Min -10, Max 10, value 5 gives (5 - -10) / 20 = 0.75. Swapped bounds
                // (Max < Min) are only warned about, so every value is rejected as out of range
                // before this line.
                normalized = ((double)ddouble - MinValue) / ValueRange;
            }

            var output = this.getDMXValue(normalized, options);
            return output;
        }

        public override object getUserDefinedValue(EUserDefinedValueType type) {
            switch(type) {
                case EUserDefinedValueType.MAX:
                    return this.userDefinedMax;
                case EUserDefinedValueType.MIN:
                    return this.userDefinedMin;
                default:
                    break;
            }
            return null;
        }

        public override void setUserDefinedValue(object newValue, EUserDefinedValueType type) {
            // Non-numeric input is ignored silently and the previous override stays in place.
            if(LumosTools.IsNumeric(newValue)) {
                switch(type) {
                    case EUserDefinedValueType.MAX:
                        this.userDefinedMax = Convert.ToDouble(newValue, CultureInfo.InvariantCulture);
                        break;
                    case EUserDefinedValueType.MIN:
                        this.userDefinedMin = Convert.ToDouble(newValue, CultureInfo.InvariantCulture);
                        break;
                    default:
                        break;
                }
            }
        }
    }
}
