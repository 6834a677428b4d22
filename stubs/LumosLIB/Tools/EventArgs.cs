// Stand-in for the maker's shared library (LumosLIB): event arguments carrying one value.
using System;

namespace LumosLIB.Tools
{
    public class EventArgs<T> : EventArgs
    {
        public EventArgs(T value)
        {
            Value = value;
        }

        public T Value { get; }
    }
}
