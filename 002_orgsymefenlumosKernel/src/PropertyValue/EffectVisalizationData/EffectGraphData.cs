using System;

namespace org.symefen.lumos.Kernel.PropertyValue.EffectVisalizationData
{
    /// <summary>
    /// Preview of an effect for the GUI: name, ID, cardinality and period of the effect and its
    /// curves.
    /// </summary>
    [Serializable]
    public sealed class EffectGraphData
    {
        public readonly string Name;
        public readonly string ID;
        public readonly int Cardinality;
        public readonly double PeriodicTime;
        public readonly EffectGraph[] Graphs;

        public EffectGraphData(string name, string id, int cardinality, double periodicTime, EffectGraph[] graphs)
        {
            Name = name;
            ID = id;
            Cardinality = cardinality;
            PeriodicTime = periodicTime;
            Graphs = graphs;
        }
    }
}
