/*
 * Intensity property on top of DoubleType with an optional three-state flag that can let zero
 * through even when it lies outside MIN and MAX. A null flag means undecided, and true forces zero
 * to be allowed. False adds nothing beyond the bounds check, but it still counts as decided when
 * types are merged.
 */
using org.symefen.lumos.Kernel.Exceptions;
using org.symefen.lumos.Kernel.HAL;
using System;

namespace org.symefen.lumos.Kernel.PropertyType
{
    // Intensity
    public class IntensityType<T> : DoubleType<T> where T : IComparable<T>, IComparable<double>
    {
        private bool? _allowZero;

        protected IntensityType(bool? allowZero)
        {
            _allowZero = allowZero;
        }

        public IntensityType(double min, double max, bool? allowZero = null) : base(min, max)
        {
            _allowZero = allowZero;
            // Value is set after the flag is stored, so a zero outside the bounds is kept rather
            // than clamped.
            if (AllowZero) Value = 0;
            else Value = min;
        }
       
        public IntensityType(T min, T max, bool? allowZero = null) : this(min, max, min, allowZero)
        {
            // The chained constructor assigns Value before it stores the flag, so zero is assigned
            // again here once the flag is in place.
            if (AllowZero) Value = 0;
        }

        public IntensityType(T min, T max, T value, bool? allowZero = null) : base(min, max)
        {
            Value = value;
            _allowZero = allowZero;
        }


        public override bool AllowZero => _allowZero == true || base.AllowZero;

        protected override DoubleType<T> createClone()
        {
            // Bounds, value and relative state are copied into this bare instance afterwards by
            // CloneInternal.
            IntensityType<T> clone = new IntensityType<T>(_allowZero);
            return clone;
        }

        public override string ToString()
        {
            return "Intensity: " + DoubleValue;
        }

        // only merge when hal can't decide
        public override void mergeTypes(IPropertyType propType, bool sameDevice)
        {
            if (propType != null)
            {
                if (propType is IntensityType<T>)
                {
                    IntensityType<T> intensityPropType = (IntensityType<T>)propType;

                    // The base call merges the bounds. After that, an unset flag takes the other
                    // type's flag, and two set flags give true if either is true. For example,
                    // false with true gives true, and false with null stays false.
                    base.mergeTypes(propType, sameDevice);
                    // AllowZero handling
                    if (!_allowZero.HasValue)
                        _allowZero = intensityPropType._allowZero;
                    else if (intensityPropType._allowZero.HasValue)
                        _allowZero = _allowZero.Value == true || intensityPropType._allowZero.Value == true
                            ? (bool?)true
                            : _allowZero;
                }
                else
                    throw new WrongValueTypeException("Can't merge a " + propType?.ToString() + " with a IntensityType!");
            }
        }
    }
}
