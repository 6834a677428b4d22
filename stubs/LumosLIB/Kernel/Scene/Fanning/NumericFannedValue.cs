// Stand-in for the maker's shared library (LumosLIB): a fanned numeric value.
using System;
using System.Linq;
using Lumos.GUI.UICustomization;
using LumosLIB.Tools;

namespace LumosLIB.Kernel.Scene.Fanning
{
    [Serializable]
    public class NumericFannedValue : AbstractFannedValueContainer<double>
    {
        public NumericFannedValue(FannedValueCreationContext context) : base(context)
        {
        }

        /// <param name="unit">Unit of the values ("Hz", "ms", ...), null if none.</param>
        public static NumericFannedValue FromOperatorAndValues(string op, object[] values, EUiValueType uiValueType = EUiValueType.None, string unit = null)
        {
            return new NumericFannedValue(new FannedValueCreationContext(op, values, uiValueType)) { Unit = unit };
        }

        public static NumericFannedValue FromDouble(double value, EUiValueType uiValueType = EUiValueType.None, string unit = null)
        {
            return FromOperatorAndValues(string.Empty, new object[] { value }, uiValueType, unit);
        }

        public static NumericFannedValue FromInt(int value)
        {
            return FromDouble(value);
        }

        public string Unit { get; private set; }

        /// <summary>
        /// The values that are numbers (parameter references left out).
        /// </summary>
        public double[] Values
        {
            get { return FanningValues.Select(c => c.TryConvertToDouble()).Where(c => c.HasValue).Select(c => c.Value).ToArray(); }
        }

        /// <summary>
        /// Lowest value.
        /// </summary>
        public double LB
        {
            get { var v = Values; return v.Length == 0 ? 0 : v.Min(); }
        }

        /// <summary>
        /// Highest value.
        /// </summary>
        public double HB
        {
            get { var v = Values; return v.Length == 0 ? 0 : v.Max(); }
        }

        protected override bool IsValidValue(object value)
        {
            return value.TryConvertToDouble().HasValue || LumosTools.IsParameter(value);
        }
    }
}
