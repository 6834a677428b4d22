using System;

namespace org.symefen.lumos.Kernel.PropertyValue.EffectVisalizationData
{
    /// <summary>
    /// The last output of an effect for the effect view of the GUI: the unscaled vector at a time,
    /// with the period, frequency and phase it was produced with.
    /// </summary>
    [Serializable]
    public sealed class EffectVector
    {
        public readonly double Time;
        public readonly double PeriodTime;
        public readonly double Frequency;
        public readonly double Phase;
        public readonly double[] Vector;

        public EffectVector(double time, double periodTime, double frequency, double phase, double[] vector)
        {
            Time = time;
            PeriodTime = periodTime;
            Frequency = frequency;
            Phase = phase;
            Vector = vector;
        }
    }
}
