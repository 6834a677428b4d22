/*
 * Immutable pairing of a double vector with a time; the array reference is stored, not copied.
 */
using LumosLIB.Tools;

namespace org.symefen.lumos.Kernel.PropertyValue
{
    public struct EffectVectorTimeValue
    {
        public readonly double[] Vector;
        public readonly double Time;

        public EffectVectorTimeValue(double[] vector, double time)
        {
            Vector = vector;
            Time = time;
        }
    }
}
