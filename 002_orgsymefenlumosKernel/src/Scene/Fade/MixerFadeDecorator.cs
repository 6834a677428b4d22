/*
 * Fades the register's whole output by writing one factor to Register.OutputFadePercent. startHook
 * records the start time and starting level; each triggerFade moves the level by elapsed time over
 * FadeTime and asks for deregistration at the end.
 */
using org.symefen.lumos.Kernel.Mixer.Register;
using org.symefen.lumos.Kernel.Run;
using org.symefen.lumos.Kernel.DeviceProperties;
using LumosLIB.Tools;
using LumosLIB.Kernel.Log;
using org.symefen.lumos.Kernel.HAL;
using org.symefen.lumos.Kernel.PropertyValue;

namespace org.symefen.lumos.Kernel.Scene.Fade
{
    /// <summary>
    /// Fades the output of the register in or out over FadeTime.
    /// </summary>
    public sealed class MixerFadeDecorator : AbstractFadeDecorator
    {
        private static ILumosLog log = LumosLogger.getInstance(typeof(MixerFadeDecorator));

        private readonly FadeableContext context;        
        /// <summary>
        /// Running level without limits; it can pass 0 or 1 and is limited only when read through
        /// PercentFade.
        /// </summary>
        private double _fadeInternal;
        private long _msFadeDelta = 0;

        public MixerFadeDecorator()
            : base()
        {
            context = new FadeableContext(false);
        }

        public long FadeTime
        {
            get;
            set;
        }

        protected override void startHook()
        {
            this.Register.UseHasValues = false;
            // startHook must run before triggerFade so the first delta counts from the fade start.
            _msFadeDelta = TimeInMsFade;
            _fadeInternal = FadeIn ? 0 : 1;
            base.startHook();
        }

        #region implementation
        

        protected override FadeableContext Context
        {
            get { return context; }
        }

        protected override AbstractFadeDecorator cloneInternal()
        {
            MixerFadeDecorator dec = new MixerFadeDecorator();
            // Only FadeTime and FadeIn are copied; the clone's level and time base are set by its
            // own startHook.
            dec.FadeTime = this.FadeTime;
            dec.FadeIn = FadeIn;
            return dec;
        }

        protected override double triggerFade(out bool deregister)
        {
            long tim = TimeInMsFade;
            double delta = tim - _msFadeDelta;
            _msFadeDelta = tim;
            // Example: FadeTime 2000 and 500 ms since the last call add 0.25 on a fade in, or
            // subtract it on a fade out.
            double d = delta / this.FadeTime;
            if (FadeIn)
                _fadeInternal += d;
            else
                _fadeInternal -= d;

            double ret = PercentFade;
            deregister = (FadeIn && ret >= 1) || (!FadeIn && ret <= 0);
            // Progress counts from the fade start in 0..100 for either direction, e.g. a fade out
            // at level 0.75 reports 25.
            double backPercent = FadeIn ? ret * 100.0 : (1.0 - ret) * 100.0;
            this.Register.OutputFadePercent = ret;
            return backPercent;
        }


        #endregion
        
        /// <summary>
        /// Returns a 0-1 value
        /// </summary>
        public double PercentFade
        {
            get
            {
                return LumosTools.Limit(_fadeInternal, 0, 1);
            }
        }

    }
}
