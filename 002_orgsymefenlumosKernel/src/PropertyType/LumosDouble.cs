/*
 * Stores a numeric property as an optional generic value plus per-wheel overrides, and GetValueFor
 * resolves a wheel by falling back to the generic value. Arithmetic goes through Combine and Map,
 * which build new instances with the same shape of generic value and wheel entries, so the
 * operands are left unchanged. Sub-property names map to wheel indexes through
 * WheelIndexFromSubName, which LumosColor and LumosGobo reuse. Ordering and hashing rely on
 * MinValue, while Equals compares the stored entries one by one.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using LumosLIB.Tools;

namespace org.symefen.lumos.Kernel.PropertyType
{
    /// <summary>
    /// A number for a property that spreads over several wheels (rotation, index, shake): a
    /// generic value for every wheel plus optional values for single wheels (by wheel index). A
    /// wheel without its own value uses the generic one. Order compares MinValue, the smallest of
    /// all values.
    /// </summary>
    [Serializable]
    public class LumosDouble : IComparable<LumosDouble>, IComparable<double>, IComparable, ILumosValue
    {
        /// <summary>
        /// Null means no generic value; a wheel without its own entry then reads as null.
        /// </summary>
        private double? _generic;
        /// <summary>
        /// Sorted by index, so ToString lists wheels in ascending order.
        /// </summary>
        private readonly SortedDictionary<int, double> _wheelValues = new SortedDictionary<int, double>();

        /// <summary>
        /// Each read builds a new instance, so callers may change the result freely.
        /// </summary>
        public static LumosDouble ZERO => new LumosDouble(0);

        public LumosDouble()
        {
        }

        public LumosDouble(double value)
        {
            _generic = value;
        }

        /// <summary>
        /// The smallest of the generic and all wheel values, or null if none is set.
        /// </summary>
        public double? MinValue
        {
            get
            {
                // Example: generic 5 with wheels {0: 3, 2: 7} gives 3. With no generic value, only
                // the wheel values count.
                double? min = _generic;
                foreach (double v in _wheelValues.Values)
                    if (min == null || v < min) min = v;
                return min;
            }
        }

        public double? GetValueFor(int wheelIndex)
        {
            double v;
            // A wheel's own entry wins; otherwise the generic value is returned, which may be
            // null.
            if (_wheelValues.TryGetValue(wheelIndex, out v)) return v;
            return _generic;
        }

        /// <summary>
        /// Sets the value of one wheel; returns true if it changed.
        /// </summary>
        public bool SetWhateverIndexValue(int wheelIndex, double value)
        {
            // A wheel that only inherits an equal generic value still gets its own entry. With
            // generic 2, SetWhateverIndexValue(0, 2) adds one and returns true.
            if (GetValueFor(wheelIndex) == value && _wheelValues.ContainsKey(wheelIndex)) return false;
            _wheelValues[wheelIndex] = value;
            return true;
        }

        public static implicit operator LumosDouble(double value)
        {
            return new LumosDouble(value);
        }

        private static LumosDouble Combine(LumosDouble a, LumosDouble b, Func<double, double, double> op)
        {
            LumosDouble r = new LumosDouble();
            // A missing generic value counts as 0 only if the other side has one. Example: a has
            // generic 2 and b has wheel {1: 3}; a + b has generic 2 and wheel 1 = 2 + 3 = 5.
            if (a._generic != null || b._generic != null)
                r._generic = op(a._generic ?? 0, b._generic ?? 0);
            // Every wheel of either operand gets an entry, and each side falls back to its own
            // generic value or 0.
            foreach (int i in a._wheelValues.Keys.Union(b._wheelValues.Keys))
                r._wheelValues[i] = op(a.GetValueFor(i) ?? 0, b.GetValueFor(i) ?? 0);
            return r;
        }

        private LumosDouble Map(Func<double, double> op)
        {
            LumosDouble r = new LumosDouble();
            // Map keeps the shape, so an absent generic value stays absent.
            if (_generic != null) r._generic = op(_generic.Value);
            foreach (var kvp in _wheelValues) r._wheelValues[kvp.Key] = op(kvp.Value);
            return r;
        }

        public static LumosDouble operator +(LumosDouble a, LumosDouble b) => Combine(a, b, (x, y) => x + y);
        public static LumosDouble operator -(LumosDouble a, LumosDouble b) => Combine(a, b, (x, y) => x - y);
        public static LumosDouble operator -(LumosDouble a) => a.Map(x => -x);
        public static LumosDouble operator *(LumosDouble a, double factor) => a.Map(x => x * factor);

        public object Clone()
        {
            // Mapping with identity gives an independent copy, since all values are plain doubles.
            LumosDouble r = Map(x => x);
            return r;
        }

        /// <summary>
        /// Sub-properties are named after their wheel, ending in the wheel number ("... 2" is wheel
        /// index 1).
        /// </summary>
        public object GetSubValue(string subName)
        {
            int index = WheelIndexFromSubName(subName);
            return index < 0 ? null : GetValueFor(index);
        }

        public bool SetSubValue(string subName, object value)
        {
            int index = WheelIndexFromSubName(subName);
            double d;
            if (index < 0 || !LumosTools.TryConvertToDouble(value, out d)) return false;
            return SetWhateverIndexValue(index, d);
        }

        internal static int WheelIndexFromSubName(string subName)
        {
            // Example: "Rotation 2" gives 1. "Rotation", "Rotation 0" and "Rotation -1" give -1.
            if (string.IsNullOrWhiteSpace(subName)) return -1;
            string last = subName.Trim().Split(' ').Last();
            int number;
            if (int.TryParse(last, NumberStyles.Integer, CultureInfo.InvariantCulture, out number) && number > 0)
                return number - 1;
            return -1;
        }

        public int CompareTo(LumosDouble other)
        {
            if (ReferenceEquals(other, null)) return 1;
            // Nullable.Compare orders an instance with no values before any instance with values.
            return Nullable.Compare(MinValue, other.MinValue);
        }

        public int CompareTo(double other)
        {
            return Nullable.Compare(MinValue, other);
        }

        int IComparable.CompareTo(object obj)
        {
            if (obj is LumosDouble) return CompareTo((LumosDouble)obj);
            return CompareTo(Convert.ToDouble(obj, CultureInfo.InvariantCulture));
        }

        public override bool Equals(object obj)
        {
            LumosDouble other = obj as LumosDouble;
            // The stored entries are compared, so a wheel entry equal to the generic value still
            // differs from having no entry.
            return !ReferenceEquals(other, null) && _generic == other._generic
                && _wheelValues.Count == other._wheelValues.Count
                && _wheelValues.All(kvp => other._wheelValues.TryGetValue(kvp.Key, out double v) && v == kvp.Value);
        }

        public override int GetHashCode()
        {
            // Equal instances share their entries and so their MinValue, which keeps this hash
            // consistent with Equals.
            return (MinValue ?? 0).GetHashCode();
        }

        public override string ToString()
        {
            if (_wheelValues.Count == 0)
                return _generic?.ToString(CultureInfo.InvariantCulture) ?? string.Empty;
            // Once any wheel has its own value, the generic value is left out of the text.
            return string.Join(" | ", _wheelValues.Select(kvp => (kvp.Key + 1) + ": " + kvp.Value.ToString(CultureInfo.InvariantCulture)));
        }
    }
}
