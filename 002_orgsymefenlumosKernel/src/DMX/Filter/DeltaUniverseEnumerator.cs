using System;

namespace org.symefen.lumos.Kernel.DMX.Filter
{
    /// <summary>
    /// Walks the changed channels of an output run in ascending order: Address is the 0-based
    /// index into the whole universe (as in DMXOutputUniverse.getDMXValues), Value its new value.
    /// </summary>
    public class DeltaUniverseEnumerator
    {
        private readonly int[] _indexes;
        private readonly byte[] _values;
        private int _pos = -1;

        internal DeltaUniverseEnumerator(int[] indexes, byte[] values)
        {
            _indexes = indexes;
            _values = values;
        }

        public bool MoveNext()
        {
            if (_pos >= _indexes.Length) return false;
            _pos++;
            return _pos < _indexes.Length;
        }

        public int Address
        {
            get
            {
                if (_pos < 0 || _pos >= _indexes.Length) throw new InvalidOperationException("Enumerator is not on an element");
                return _indexes[_pos];
            }
        }

        public byte Value
        {
            get
            {
                if (_pos < 0 || _pos >= _indexes.Length) throw new InvalidOperationException("Enumerator is not on an element");
                return _values[_pos];
            }
        }
    }
}
