using System;

namespace org.symefen.lumos.Kernel.PropertyValue.Attachable.Adapter
{
    /// <summary>
    /// What a provider tells about the operations of an attachable: how many values it produces
    /// per channel (-1 when it has no cardinality, like filters).
    /// </summary>
    [Serializable]
    public sealed class OperationsMetadata
    {
        public readonly int Cardinality;

        public OperationsMetadata(int cardinality)
        {
            Cardinality = cardinality;
        }
    }
}
