/*
 * Wraps a bool together with the two captions that ToString chooses between, and converts
 * implicitly to and from bool. Equals, GetHashCode and both CompareTo methods use only Value, and
 * Equals and the non-generic CompareTo also accept a raw bool, so captions never affect matching
 * or sorting.
 */
using System;

namespace org.symefen.lumos.Kernel.PropertyType
{
    /// <summary>
    /// A bool with the captions of its two states (e.g. "Open"/"Closed"). Equality and order only
    /// look at the state.
    /// </summary>
    [Serializable]
    public class LumosBoolean : IComparable<LumosBoolean>, IComparable
    {
        public const string DEFAULT_TRUE_TEXT = "On";
        public const string DEFAULT_FALSE_TEXT = "Off";

        /// <summary>
        /// Each read builds a fresh instance with the default captions. The == operator is not
        /// overloaded, so compare these instances with Equals, not ==.
        /// </summary>
        public static LumosBoolean TRUE => new LumosBoolean(true);
        public static LumosBoolean FALSE => new LumosBoolean(false);

        public LumosBoolean(bool value) : this(value, DEFAULT_TRUE_TEXT, DEFAULT_FALSE_TEXT)
        {
        }

        public LumosBoolean(bool value, string trueText, string falseText)
        {
            Value = value;
            // A null caption falls back to the default, so ToString never returns null.
            TrueText = trueText ?? DEFAULT_TRUE_TEXT;
            FalseText = falseText ?? DEFAULT_FALSE_TEXT;
        }

        public bool Value { get; private set; }

        public string TrueText { get; private set; }

        public string FalseText { get; private set; }

        public static implicit operator bool(LumosBoolean value)
        {
            // A null reference converts to false instead of throwing.
            return value != null && value.Value;
        }

        public static implicit operator LumosBoolean(bool value)
        {
            return new LumosBoolean(value);
        }

        public int CompareTo(LumosBoolean other)
        {
            // Null sorts before every instance.
            if (ReferenceEquals(other, null)) return 1;
            return Value.CompareTo(other.Value);
        }

        int IComparable.CompareTo(object obj)
        {
            // A raw bool is compared directly, so false orders before true.
            if (obj is bool b) return Value.CompareTo(b);
            return CompareTo(obj as LumosBoolean);
        }

        public override bool Equals(object obj)
        {
            if (obj is bool b) return Value == b;
            LumosBoolean other = obj as LumosBoolean;
            return !ReferenceEquals(other, null) && other.Value == Value;
        }

        public override int GetHashCode()
        {
            return Value.GetHashCode();
        }

        public override string ToString()
        {
            return Value ? TrueText : FalseText;
        }
    }
}
