using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Xml.Serialization;

using LumosLIB.Kernel.Log;
using LumosLIB.Tools;

using org.symefen.lumos.Kernel.DeviceProperties;

namespace org.symefen.lumos.Kernel.Scene.Fade
{
    /// <summary>
    /// Base fade driver: each trigger call asks the subclass for progress, clamps it to 0..100,
    /// raises start, change and finish events, and returns the next call delay in ms or -1 to stop.
    /// </summary>
    public abstract class AbstractFadeDecorator : AbstractFadeBase, IFadeable
    {

        #region Constructors and Destructors

        /// <summary>
        /// Initializes a new instance of the <see cref="AbstractFadeDecorator"/> class.
        /// </summary>
        protected AbstractFadeDecorator()
        {
        }

        #endregion

        #region Fields

        /// <summary>
        /// The TRIGGER_INTERVAL
        /// </summary>
        private const int TRIGGER_INTERVAL = 25;

        /// <summary>
        /// The fade start mark
        /// </summary>
        private bool _fadeStartMark = false;

        #endregion

        #region abstract Methods

        /// <summary>
        /// Creates a fresh instance of the concrete decorator; clone copies the scene timing and
        /// direction onto it.
        /// </summary>
        protected abstract AbstractFadeDecorator cloneInternal();

        /// <summary>
        /// Triggers the fade.
        /// </summary>
        /// <param name="deregister"></param>
        /// <returns>System.Double</returns>
        protected abstract double triggerFade(out bool deregister);

        #endregion

        #region IFadeable

        public virtual Dictionary<DevicePropertyID, long> getDevicePropertyIDs()
        {
            return new Dictionary<DevicePropertyID, long>();
        }

        /// <summary>
        /// Gets the count.
        /// </summary>
        /// <value>The count.</value>
        public virtual int Count => 0;

        /// <summary>
        /// Removes the output value.
        /// </summary>
        /// <param name="key">The key.</param>
        /// <returns></returns>
        public virtual bool removeOutputValue(DevicePropertyID key)
        {
            return false;
        }

        /// <summary>
        /// Sets the i output value.
        /// </summary>
        /// <param name="val">The val.</param>
        public virtual void setIOutputValue(IOutputValue val)
        {
        }

        /// <summary>
        /// Sets the i output values.
        /// </summary>
        /// <param name="val">The val.</param>
        public virtual void setIOutputValues(IDictionary<DevicePropertyID, IOutputValue> val)
        {
        }

        /// <summary>
        /// Updates the fade.
        /// </summary>
        /// <param name="fade">The fade.</param>
        public virtual void updateFade(long fade)
        {
        }

        public virtual void updateFade(Dictionary<DevicePropertyID, long> fades, string sourceId)
        {
        }

        /// <summary>
        /// Udpates the fade down.
        /// </summary>
        /// <param name="fadeDown">The fade down.</param>
        public virtual void updateFadeDown(long fadeDown)
        {
        }

        /// <summary>
        /// Udpates the fade down.
        /// </summary>
        /// <param name="fades">The fade down.</param>
        public virtual void updateFadeDown(Dictionary<DevicePropertyID, long> fades, string sourceId)
        {
        }

        /// <summary>
        /// Udpate the delay.
        /// </summary>
        /// <param name="delay">The delay.</param>
        public virtual void updateDelay(long delay)
        {
        }

        /// <summary>
        /// Udpate the delay.
        /// </summary>
        /// <param name="delays">The delay.</param>
        public virtual void updateDelay(Dictionary<DevicePropertyID, long> delays, string sourceId)
        {
        }

        /// <summary>
        /// Udpates the delay down.
        /// </summary>
        /// <param name="delayDown">The delay down.</param>
        public virtual void updateDelayDown(long delayDown)
        {
        }

        /// <summary>
        /// Udpates the delay down.
        /// </summary>
        /// <param name="delays">The delay down.</param>
        public virtual void updateDelayDown(Dictionary<DevicePropertyID, long> delays, string sourceId)
        {
        }

        #endregion

        protected override void startHook()
        {
            base.startHook();
            // Mark for first trigger to send start event.
            this._fadeStartMark = true;
        }

        private static readonly ILumosLog log = LumosLogger.getInstance(typeof(AbstractFadeDecorator));

        /// <summary>
        /// Triggers the fade.
        /// </summary>
        /// <returns>System.Int32</returns>
        public int trigger()
        {
            EFadeType e = this.FadeIn ? EFadeType.FADE_IN : EFadeType.FADE_OUT;
            // An inactive register stops the fade immediately without calling the subclass.
            if (!this.Register.Active)
            {
                OnProcessStop(FadeState, -1, e);
                return -1;
            }

            // Serializes triggers on the shared register so state updates and events do not
            // interleave.
            lock (this.Register)
            {
                bool del;
                // Main Subclass Logic
                double fadeVal = this.triggerFade(out del);
                // Normalize value
                fadeVal = LumosTools.Limit(fadeVal, 0d, 100d);
                // Events fire only when the value changed, so a stalled fade sends no repeated
                // change or finish events.
                if (fadeVal != FadeState)
                {
                    FadeState = fadeVal;

                    // Event Generation
                    if (_fadeStartMark)
                    {
                        OnFadeStarted(FadeState, -1, e);
                        _fadeStartMark = false;
                    }
                    OnFadeChanged(FadeState, -1, e);
                    // After clamping, 100 is the largest value, so the finish event fires on the
                    // first trigger that reaches it.
                    if (fadeVal >= 100)
                    {
                        OnFadeFinished(FadeState, -1, e);
                    }
                }
                // Stop is checked even when the value did not change, so a fade already at 100 can
                // still end.
                if (del)
                {
                    OnProcessStop(FadeState, -1, e);
                    return -1;
                }

                return TRIGGER_INTERVAL;
            }
        }

        public IFadeable clone()
        {
            AbstractFadeDecorator c = this.cloneInternal();
            c.SceneOffset = this.SceneOffset;
            c.SceneFadeTime = this.SceneFadeTime;
            c.FadeIn = this.FadeIn;
            return c;
        }
    }
}
