namespace org.symefen.lumos.Kernel.DMX.Filter
{
    /// <summary>
    /// The changed channels of one output run; every GetEnumerator walks them anew, so each
    /// interface port can take its own pass.
    /// </summary>
    public class UniverseEnumeratorFactory
    {
        private readonly int[] _indexes;
        private readonly byte[] _values;

        public UniverseEnumeratorFactory(int[] indexes, byte[] values)
        {
            _indexes = indexes;
            _values = values;
        }

        public DeltaUniverseEnumerator GetEnumerator()
        {
            return new DeltaUniverseEnumerator(_indexes, _values);
        }
    }
}
