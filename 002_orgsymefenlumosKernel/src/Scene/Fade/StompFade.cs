/*
 * Decorator that sets the register's whole output to a fixed level with no fade. It always reports
 * a fade out, a fade time of zero and a fade clock of zero, and never asks to be deregistered.
 */
using org.symefen.lumos.Kernel.Mixer.Register;
using org.symefen.lumos.Kernel.DeviceProperties;
using LumosLIB.Tools;
using LumosLIB.Kernel.Log;
using org.symefen.lumos.Kernel.HAL;
using org.symefen.lumos.Kernel.PropertyValue;

namespace org.symefen.lumos.Kernel.Scene.Fade
{
    /// <summary>
    /// Stomps a scene
    /// </summary>
    sealed class StompFade : AbstractFadeDecorator
    {
        private static ILumosLog log = LumosLogger.getInstance(typeof(StompFade));

        private readonly FadeableContext context;

        public StompFade()
            : base()
        {
            this.context = new FadeableContext(false);
        }

        public bool Stomping { get; set; }

        public  long FadeTime
        {
            get { return 0; }
        }

        public override bool FadeIn
        {
            get
            {
                return false;
            }
        }

        protected override void startHook()
        {
            this.Register.UseHasValues = false;
            base.startHook();
        }

        #region implementation
        

        protected override FadeableContext Context
        {
            get { return context; }
        }

        protected override AbstractFadeDecorator cloneInternal()
        {
            // Copies Stomping so the clone writes the same level.
            return new StompFade() { Stomping = this.Stomping };
        }

        protected override double triggerFade(out bool deregister)
        {

            // With Stomping true it reports progress 100 and, because FadeIn is always false,
            // writes OutputFadePercent 0; with Stomping false it reports 0 and writes 1.
            double fadePercent = Stomping ? 1 : 0;


            deregister = false;
            double backPercent = fadePercent * 100.0;

            if (!FadeIn)
                fadePercent = 1.0 - fadePercent;

            this.Register.OutputFadePercent = fadePercent;

            return backPercent;
        }

        protected override long TimeInMsFade
        {
            get { return 0; }
        }
        #endregion
    }
}
