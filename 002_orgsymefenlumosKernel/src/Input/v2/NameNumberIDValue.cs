using System;

namespace org.symefen.lumos.Kernel.Input.v2
{
    /// <summary>
    /// A reference to a kernel object given by its name, number or ID; the node resolves it.
    /// Equality is by the wrapped value.
    /// </summary>
    [Serializable]
    public class NameNumberIDValue
    {
        public NameNumberIDValue(object value)
        {
            Value = value;
        }

        public object Value { get; }

        public override bool Equals(object obj)
        {
            return obj is NameNumberIDValue && Equals(Value, ((NameNumberIDValue)obj).Value);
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
