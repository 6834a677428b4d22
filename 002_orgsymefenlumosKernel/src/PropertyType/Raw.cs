/*
 * Pairs a numeric raw value with an optional step kind. The arithmetic operators work on Value and
 * copy the left operand's Type into a new instance, leaving both operands unchanged. Ordering
 * looks only at Value, while Equals also requires the same Type, so two values can compare as 0
 * yet not be equal. The sub-values "value" and "type" can be read and written by name in any
 * letter case.
 */
using System;
using System.Globalization;
using LumosLIB.Tools;

namespace org.symefen.lumos.Kernel.PropertyType
{
    /// <summary>
    /// A raw channel value with an optional raw step kind (Type, null until one is chosen). Order,
    /// arithmetic and the plain number refer to Value; the type comes from the left operand.
    /// </summary>
    [Serializable]
    public class Raw : IComparable<Raw>, IComparable<double>, IComparable, ILumosValue
    {
        public static readonly EnumString OPEN_RAW_TYPE = new EnumString("Open", 0);

        public double Value { get; set; }

        public EnumString Type { get; set; }

        public static implicit operator Raw(double value)
        {
            // The result has no Type.
            return new Raw { Value = value };
        }

        /// <summary>
        /// The result takes a's Type and drops b's: a value typed "Open" with Value 10 plus a plain
        /// 5 gives an "Open" value of 15.
        /// </summary>
        public static Raw operator +(Raw a, Raw b) => a.WithValue(a.Value + b.Value);
        public static Raw operator -(Raw a, Raw b) => a.WithValue(a.Value - b.Value);
        public static Raw operator -(Raw a) => a.WithValue(-a.Value);
        public static Raw operator *(Raw a, double factor) => a.WithValue(a.Value * factor);

        private Raw WithValue(double value)
        {
            // Cloning and then overwriting Value is how every operator keeps the left operand's
            // Type.
            Raw r = (Raw)Clone();
            r.Value = value;
            return r;
        }

        public object Clone()
        {
            return new Raw { Value = Value, Type = Type };
        }

        public object GetSubValue(string subName)
        {
            // A null name is treated as empty, so it matches no case.
            switch ((subName ?? string.Empty).ToLowerInvariant())
            {
                case "value": return Value;
                case "type": return Type;
                default: return null;
            }
        }

        public bool SetSubValue(string subName, object value)
        {
            switch ((subName ?? string.Empty).ToLowerInvariant())
            {
                case "value":
                    double d;
                    // False covers both unconvertible input and an unchanged number, so true
                    // always means the value really changed.
                    if (!LumosTools.TryConvertToDouble(value, out d) || d == Value) return false;
                    Value = d;
                    return true;
                case "type":
                    // A plain string becomes a new EnumString with that text and 0; any other
                    // non-EnumString value is rejected.
                    EnumString type = value as EnumString ?? (value is string ? new EnumString((string)value, 0) : null);
                    if (type == null || type == Type) return false;
                    Type = type;
                    return true;
                default:
                    return false;
            }
        }

        public int CompareTo(Raw other)
        {
            // A null Raw sorts before any value.
            if (ReferenceEquals(other, null)) return 1;
            return Value.CompareTo(other.Value);
        }

        public int CompareTo(double other)
        {
            return Value.CompareTo(other);
        }

        int IComparable.CompareTo(object obj)
        {
            if (obj is Raw) return CompareTo((Raw)obj);
            // Any object that is not a Raw is converted to a number with invariant culture, and an
            // object Convert cannot handle throws.
            return CompareTo(Convert.ToDouble(obj, CultureInfo.InvariantCulture));
        }

        public override bool Equals(object obj)
        {
            Raw other = obj as Raw;
            return !ReferenceEquals(other, null) && Value == other.Value && Type == other.Type;
        }

        public override int GetHashCode()
        {
            return Value.GetHashCode() ^ (Type?.GetHashCode() ?? 0);
        }

        public override string ToString()
        {
            string v = Value.ToString(CultureInfo.InvariantCulture);
            // With a Type, the text is the type followed by the number, e.g. "Open 3.5".
            return Type == null ? v : Type + " " + v;
        }
    }
}
