using System;

namespace org.symefen.lumos.Kernel.Input.v2
{
    /// <summary>
    /// Wraps a value of any type, so a parameter or port can take numbers, text, colours or
    /// pictures alike. Equality is by the wrapped value.
    /// </summary>
    [Serializable]
    public class MultiTypeValue
    {
        public MultiTypeValue(object value)
        {
            Value = value is MultiTypeValue ? ((MultiTypeValue)value).Value : value;
        }

        public object Value { get; }

        /// <summary>
        /// The wrapped value of a MultiTypeValue, anything else as it is.
        /// </summary>
        public static object Unbox(object value)
        {
            return value is MultiTypeValue ? ((MultiTypeValue)value).Value : value;
        }

        public override bool Equals(object obj)
        {
            return obj is MultiTypeValue && Equals(Value, ((MultiTypeValue)obj).Value);
        }

        public override int GetHashCode()
        {
            return Value?.GetHashCode() ?? 0;
        }

        public override string ToString()
        {
            return Value?.ToString() ?? string.Empty;
        }
    }
}
