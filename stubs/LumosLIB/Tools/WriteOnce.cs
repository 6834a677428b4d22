// Stand-in for the maker's shared library (LumosLIB): a value that can be set only once.
using System;
using System.Collections.Generic;

namespace LumosLIB.Tools
{
    /// <summary>
    /// Holds a value that is set once. Setting it again to the same value is accepted; another
    /// value throws (throwOnChange) or is ignored. Before it is set it reads as the default value.
    /// </summary>
    [Serializable]
    public sealed class WriteOnce<T>
    {
        private readonly string name;
        private readonly bool throwOnChange;
        private T value;
        private bool hasValue;

        public WriteOnce(string name, bool throwOnChange = true, T defaultValue = default(T))
        {
            this.name = name;
            this.throwOnChange = throwOnChange;
            value = defaultValue;
        }

        public bool HasValue => hasValue;

        public T Value
        {
            get { return value; }
            set
            {
                if (hasValue)
                {
                    if (EqualityComparer<T>.Default.Equals(this.value, value)) return;
                    if (throwOnChange) throw new InvalidOperationException(name + " can only be set once.");
                    return;
                }
                this.value = value;
                hasValue = true;
            }
        }

        public static implicit operator T(WriteOnce<T> writeOnce)
        {
            return writeOnce.Value;
        }

        public override string ToString()
        {
            return value == null ? string.Empty : value.ToString();
        }
    }
}
