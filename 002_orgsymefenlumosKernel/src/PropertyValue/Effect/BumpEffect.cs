/*
 * Bump shape for the frequency effect: each cycle's normed value is an inverted parabola, 0 at the
 * cycle edges and 1 in the middle. Because it is marked non-symmetrical, bounds centred on zero
 * never switch on the +/- amplitude mode.
 */
using org.symefen.lumos.Kernel.Scene.Fanning;
using LumosLIB.Kernel.Log;
using org.symefen.lumos.Kernel.PropertyValue.Attachable;
using System;

namespace org.symefen.lumos.Kernel.PropertyValue.Effect
{
    public class BumpEffect : AbstractFrequentFunctionEffect
    {
        /// <summary>
        /// The parameterless constructor is the one getFannedChild calls; it sets amplitude 100,
        /// 0.5 Hz and phase 0.
        /// </summary>
        public BumpEffect() : this(100.0, 0.5, 0.0) { }

        private BumpEffect(object amplitude, object frequency, object phase) : base(amplitude, frequency, phase)
        {
        }

        // Member variables
        private static readonly ILumosLog log = LumosLogger.getInstance(typeof(BumpEffect));

        public override string Name
        {
            get
            {
                return "Bump";
            }
        }

        protected override ILumosLog Log
        {
            get
            {
                return log;
            }
        }

        protected override bool EffectIsSymetrical
        {
            get
            {
                return false;
            }
        }

        ////get the part of the effect from 0% (inclusive) to 100% (exclusive)
        protected override double getNormedEffectValue(double timeInMsRelative)
        {
            double v = 0;

            // The cycle position is the time in seconds plus the phase as a fraction of 360
            // degrees, wrapped to 0..1. The negative check is needed because C# % keeps the sign
            // of the dividend. E.g. 1250 ms with phase 90 gives 1.5, which wraps to 0.5.
            double relTime = timeInMsRelative / 1000 + FannedValueManager.ToDouble(Phase, "Hz") / 360.0d;
            relTime = relTime % 1;
            if (relTime < 0) relTime += 1;

            // Computes 1 - (2t - 1)^2: t = 0.5 gives 1, t = 0.25 gives 0.75, and t = 0 gives 0.
            v -= Math.Pow(2 * relTime - 1, 2);
            v++;

            return v;
        }

        protected override AbstractFrequentFunctionEffect cloneAbstractFrequentFunctionEffect()
        {
            var clone = new BumpEffect(Amplitude, Frequency, Phase);
            return clone;
        }
    }
}
