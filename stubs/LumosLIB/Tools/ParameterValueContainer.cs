// Stand-in for the maker's shared library (LumosLIB): a parameter value chosen from a list (an id and the value shown).
using System;

namespace LumosLIB.Tools
{
    [Serializable]
    public sealed class ParameterValueContainer
    {
        public ParameterValueContainer(string id, object value)
        {
            ID = id;
            Value = value;
        }

        public string ID { get; }

        public object Value { get; }

        /// <summary>
        /// True if value is a T, a container holding a T, or names a T (enum name or number).
        /// </summary>
        public static bool HasValue<T>(object value)
        {
            T t;
            return TryGetValue(value, out t);
        }

        public static T GetValue<T>(object value)
        {
            T t;
            if (!TryGetValue(value, out t))
                throw new InvalidCastException("Value " + value + " is no " + typeof(T).Name);
            return t;
        }

        private static bool TryGetValue<T>(object value, out T result)
        {
            result = default(T);
            var container = value as ParameterValueContainer;
            if (container != null)
            {
                if (container.Value is T) { result = (T)container.Value; return true; }
                return TryGetValue(container.ID, out result);
            }
            if (value is T) { result = (T)value; return true; }
            if (value == null || !typeof(T).IsEnum) return false;
            try
            {
                string s = value as string;
                object e = s != null ? Enum.Parse(typeof(T), s.Trim(), true) : Enum.ToObject(typeof(T), value);
                if (!Enum.IsDefined(typeof(T), e) && !typeof(T).IsDefined(typeof(FlagsAttribute), false)) return false;
                result = (T)e;
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        public override bool Equals(object obj)
        {
            var other = obj as ParameterValueContainer;
            return other != null && ID == other.ID && Equals(Value, other.Value);
        }

        public override int GetHashCode()
        {
            return (ID?.GetHashCode() ?? 0) * 397 ^ (Value?.GetHashCode() ?? 0);
        }

        public override string ToString()
        {
            return Value?.ToString() ?? ID;
        }
    }
}
