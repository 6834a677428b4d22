/*
 * Decorator that drives its output values from a set fade position rather than from elapsed time.
 * On each trigger it turns that position into milliseconds of the scene fade, derives each value's
 * delay and fade progress from it, and passes them to that value's setOutputTime.
 */
using LumosLIB.Kernel.Log;
using org.symefen.lumos.Kernel.Mixer.Register;
using org.symefen.lumos.Kernel.HAL;
using org.symefen.lumos.Kernel.PropertyValue;

namespace org.symefen.lumos.Kernel.Scene.Fade
{
    /// <summary>
    /// Fades a scene manually (0-1)
    /// </summary>
    sealed class ManualFadeDecorator : AbstractValueFadeDecorator
    {
        private static ILumosLog log = LumosLogger.getInstance(typeof(ManualFadeDecorator));

        private readonly FadeableContext context;
        private double oldPercent = -1;
        public ManualFadeDecorator() : base()
        {
            context = new FadeableContext(true);
        }

        protected override AbstractFadeDecorator cloneInternal()
        {
            // The clone starts fresh and takes no state from this instance.
            return new ManualFadeDecorator();
        }

        protected override double triggerFade()
        {
            double percent = 0.5;
            if (oldPercent != percent || hasDynamicOutputValues())
            {
                oldPercent = percent;
                for (int i = 0; i < outputValueList.Count; i++)
                {
                    IOutputValue value = outputValueList[i];
                    // Example: SceneFadeTime 2000 at 0.5 gives 1000 ms; with DelayTime 200 and
                    // FadeTime 400, pDelay is 5 and pFade is 2, which FadeDecorator treats as a
                    // finished fade.
                    double fadeTimeMs = (long)(SceneFadeTime * percent);
                    double pDelay = fadeTimeMs/value.DelayTime;
                    double pFade = (fadeTimeMs-value.DelayTime)/value.FadeTime;
                    value.setOutputTime(TimeInMsAbs, pDelay, pFade, FadeIn, Register, this);
                }
            }
            return percent;
        }

        private bool hasDynamicOutputValues()
        {
            return true;
        }

        public override string ToString()
        {
            return "ManualFadeDecorator: " + ID;
        }

        protected override FadeableContext Context
        {
            get { return context; }
        }
    }
}
