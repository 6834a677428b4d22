/*
 * Produces one bell-shaped bump per cycle that reaches 1 at mid-cycle and falls off towards the
 * cycle edges. getSwingVal computes the bump and also returns the cycle position, which the swing
 * subclass reuses.
 */
using LumosLIB.Kernel.Log;
using LumosLIB.Tools;
using org.symefen.lumos.Kernel.Scene.Fanning;
using System;

namespace org.symefen.lumos.Kernel.PropertyValue.Effect
{
    public class SwingUpEffect : AbstractFrequentFunctionEffect
    {
        private static readonly ILumosLog log = LumosLogger.getInstance(typeof(SwingUpEffect));

        protected SwingUpEffect(object amplitude, object frequency, object phase) : base(amplitude, frequency, phase)
        {
        }

        public SwingUpEffect() : this(100d, 0.5d, 0d)
        {
        }

        public override string Name
        {
            get { return "Swing Up"; }
        }

        protected override ILumosLog Log
        {
            get { return log; }
        }

        /// <summary>
        /// Reports to the base class that this waveform is not symmetrical.
        /// </summary>
        protected override bool EffectIsSymetrical { get { return false; }}

        protected override double getNormedEffectValue(double timeInMsRelative)
        {
            double x; 
            double val = getSwingVal(timeInMsRelative, out x);
            return val;
        }


        /// <summary>
        /// Virtual so SwingEffect can reshape the bump. x is returned so an override can use the
        /// same cycle position.
        /// </summary>
        protected virtual double getSwingVal(double timeInMsRelative, out double x)
        {            
            double val = 0;
            x = timeInMsRelative / 1000.0 + FannedValueManager.ToDouble(Phase, "Hz") / 360d;
            // The double modulo puts negative positions into [0, 1) as well; for example, -0.25
            // becomes 0.75.
            x = ((x % 1) + 1) % 1;
            // Bell shape centred on x = 0.5. The exponential of a negative multiple of (x - 0.5)^2
            // is 1 at the centre and falls off equally towards both ends.
            var arg = -21.991148575128552 * Math.Pow(x - 0.5, 2);
            val += Math.Exp(arg);
            return val;
        }

        protected override AbstractFrequentFunctionEffect cloneAbstractFrequentFunctionEffect()
        {
            SwingUpEffect effect = new SwingUpEffect(Amplitude, Frequency, Phase);
            return effect;
        }
    }
}
