/*
 * Turns the swing-up bump into a wave around 0.5 by multiplying it with a sine over the same cycle
 * position. The output therefore lies above 0.5 in the first half of the cycle and below it in the
 * second half.
 */
using System;
using LumosLIB.Kernel.Log;
using org.symefen.lumos.Kernel.Scene.Fanning;

namespace org.symefen.lumos.Kernel.PropertyValue.Effect
{
    public class SwingEffect : SwingUpEffect
    {
        private SwingEffect(object amplitude, object frequency, object phase) : base(amplitude, frequency, phase)
        {
        }

        public SwingEffect() : this(100d, 0.5d, 0d)
        {
        }

        public override string Name
        {
            get { return "Swing"; }
        }

        protected override double getSwingVal(double timeInMsRelative, out double x)
        {            
            double val = base.getSwingVal(timeInMsRelative, out x);            
            // At x = 0.5 the sine is 0, so the result is exactly 0.5. (val + 1) / 2 maps the
            // signed product into the normed range around 0.5.
            val *= 1.98903 * Math.Sin(2 * Math.PI * x);
            val = (val + 1) / 2;
            return val;
        }

        protected override AbstractFrequentFunctionEffect cloneAbstractFrequentFunctionEffect()
        {
            SwingEffect effect = new SwingEffect(Amplitude, Frequency, Phase);
            return effect;
        }
    }
}
