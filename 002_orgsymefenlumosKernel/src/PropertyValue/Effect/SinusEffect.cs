/*
 * Produces a sine wave mapped into [0, 1], one period per 1000 units of relative time, shifted by
 * a phase in degrees.
 */
using System;
using LumosLIB.Kernel.Log;
using org.symefen.lumos.Kernel.Scene.Fanning;

namespace org.symefen.lumos.Kernel.PropertyValue.Effect
{
    public class SinusEffect : AbstractFrequentFunctionEffect
    {
        private static readonly ILumosLog log = LumosLogger.getInstance(typeof(SinusEffect));

        protected SinusEffect(object amplitude, object frequency, object phase) : base(amplitude, frequency, phase)
        {
        }

        /// <summary>
        /// Defaults are amplitude 50, frequency 0.1 and phase 0.
        /// </summary>
        public SinusEffect() : this(50d, 0.1d, 0d)
        {
        }

        public override string Name
        {
            get { return "Sinus"; }
        }

        protected override ILumosLog Log
        {
            get { return log; }
        }

        protected override double getNormedEffectValue(double timeInMsRelative)
        {
            // Only the fraction of the cycle is kept before scaling to radians. The phase is added
            // afterwards, converted from degrees to radians.
            var arg = (timeInMsRelative / 1000) % 1;
            arg *= 2.0 * Math.PI;
            arg += FannedValueManager.ToDouble(Phase, "Hz") * Math.PI / 180;
            var sin = Math.Sin(arg);
            // Shifts the sine from [-1, 1] to [0, 1]. Example: time 250 with phase 0 gives
            // sin(pi/2) = 1 and returns 1, while time 0 returns 0.5.
            return sin / 2 + 0.5;
        }

        protected override AbstractFrequentFunctionEffect cloneAbstractFrequentFunctionEffect()
        {
            SinusEffect effect = new SinusEffect(Amplitude, Frequency, Phase);
            return effect;
        }
    }
}
