/*
 * Produces a rising ramp that goes from 0 to 1 across each cycle and drops back to 0 at its start.
 * The triangle effect builds on it.
 */
using LumosLIB.Kernel.Log;
using org.symefen.lumos.Kernel.PropertyType;
using org.symefen.lumos.Kernel.Scene.Fanning;
using LumosLIB.Tools;

namespace org.symefen.lumos.Kernel.PropertyValue.Effect
{
    public class SawtoothEffect : AbstractFrequentFunctionEffect
    {
        private static readonly ILumosLog log = LumosLogger.getInstance(typeof(SawtoothEffect));

        protected SawtoothEffect(object amplitude, object frequency, object phase) : base(amplitude, frequency, phase)
        {
        }

        /// <summary>
        /// Defaults are amplitude 100, frequency 0.2 and phase 0.
        /// </summary>
        public SawtoothEffect() : this(100d, 0.2d, 0d)
        {
        }

        public override string Name
        {
            get { return "Sawtooth"; }
        }

        protected override ILumosLog Log
        {
            get { return log; }
        }

        protected override double getNormedEffectValue(double timeInMsRelative)
        {
            // 1000 units of relative time make one cycle, and the phase in degrees shifts it.
            // Example: time 250 with phase 90 gives 0.25 + 0.25 = 0.5, half way up the ramp.
            var x = timeInMsRelative / 1000.0 + FannedValueManager.ToDouble(Phase, "Hz") / 360d;
            // A negative time or phase can leave x negative after the modulo; it is then
            // wrapped back into the cycle.
            x = x % 1;
            if (x < 0)
                x += 1;
            return LumosTools.Limit(x, 0, 1);
        }

        protected override AbstractFrequentFunctionEffect cloneAbstractFrequentFunctionEffect()
        {
            SawtoothEffect effect = new SawtoothEffect(Amplitude, Frequency, Phase);
            return effect;
        }
    }
}
