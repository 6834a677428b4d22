using System;

namespace org.symefen.lumos.Kernel.PropertyValue.EffectVisalizationData
{
    /// <summary>
    /// One curve of an effect preview: the picture data (cardinality x steps) of the fanned child
    /// at Index, taken at Time (ms).
    /// </summary>
    [Serializable]
    public sealed class EffectGraph
    {
        public readonly int Index;
        public readonly long Time;
        public readonly double[,] Values;

        public EffectGraph(int index, long time, double[,] values)
        {
            Index = index;
            Time = time;
            Values = values;
        }
    }
}
