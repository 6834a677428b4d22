/*
 * Folds the sawtooth ramp into a triangle that is 1 at the start and end of each cycle and 0 at
 * its middle.
 */
using System;
using LumosLIB.Kernel.Log;

namespace org.symefen.lumos.Kernel.PropertyValue.Effect
{
    public class TriangleEffect : SawtoothEffect
    {
        private static readonly ILumosLog _log = LumosLogger.getInstance(typeof(TriangleEffect));

        protected TriangleEffect(object amplitude, object frequency, object phase) : base(amplitude, frequency, phase)
        {
        }

        /// <summary>
        /// Unlike its siblings, defaults to amplitude 1, with frequency 0.2 and phase 0.
        /// </summary>
        public TriangleEffect() : this(1d, 0.2d, 0d)
        {
        }

        public override string Name
        {
            get { return "Triangle"; }
        }

        protected override ILumosLog Log
        {
            get { return _log; }
        }

        protected override double getNormedEffectValue(double timeInMsRelative)
        {
            var val = base.getNormedEffectValue(timeInMsRelative);
            // Takes the distance from the ramp's midpoint and doubles it. Ramp 0.25 gives |0.25 -
            // 0.5| * 2 = 0.5, and ramp 0.5 gives 0.
            return LumosLIB.Tools.LumosTools.Limit(Math.Abs(val - 0.5)*2, 0, 1);
        }

        protected override AbstractFrequentFunctionEffect cloneAbstractFrequentFunctionEffect()
        {
            return new TriangleEffect(Amplitude, Frequency, Phase);
        }
    }
}
