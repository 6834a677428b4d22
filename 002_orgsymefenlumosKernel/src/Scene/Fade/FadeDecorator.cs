/*
 * Wraps a property value and replaces its fade timing and fade shaping, while delay timing, ID,
 * property and start calls pass through to the wrapped value. Each setOutputTime call either hands
 * a finished fade back to the wrapped value, or computes a curved fade factor, stores it on the
 * value's property value and sets that on the mixer register.
 */
using System;
using System.Collections.Generic;
using org.symefen.lumos.Kernel.PropertyValue;
using org.symefen.lumos.Kernel.DeviceProperties;
using org.symefen.lumos.Kernel.Mixer;
using org.symefen.lumos.Kernel.Mixer.Register;
using LumosLIB.Kernel.Log;
using LumosLIB.Tools;
using org.symefen.lumos.Kernel.HAL;
using org.symefen.lumos.Kernel.Scene.Fade.Curve;

namespace org.symefen.lumos.Kernel.Scene.Fade
{
    /// <summary>
    /// Overrides the behavior of an OutputValue originally created by a Device or Fixture
    /// </summary>
    public sealed class FadeDecorator : IOutputValue
    {
        private static ILumosLog log = LumosLogger.getInstance(typeof(FadeDecorator));

        private readonly IPropertyValue member;
        private readonly IFadeCurve fadeCurve;
        /// <summary>
        /// The curve may be null; setOutputTime then uses the limited percentage unchanged.
        /// </summary>
        public FadeDecorator(IPropertyValue value, Int64 fadeTime, Int64 fadeDownTime, Int64? fadeTime2, IFadeCurve curve)
        {
            this.member = value;
            this.FadeTime = fadeTime;
            this.FadeDownTime = fadeDownTime;
            this.FadeTime2 = fadeTime2;
            this.fadeCurve = curve;
        }

        #region delegates

        public HALTimestamp Timestamp
        {
            get { return member.Timestamp; }
        }

        public string SourceEntryID
        {
            // Delegating members cast the wrapped value to IOutputValue on each access, so the
            // wrapped object must implement both IPropertyValue and IOutputValue or the cast
            // throws InvalidCastException.
            get { return ((IOutputValue)member).SourceEntryID; }
            set { ((IOutputValue)member).SourceEntryID = value; }
        }

        public bool IsDynamicValue
        {
            get { return member.IsDynamicValue; }
        }


        public IFadeCurve FadeCurve { get { return fadeCurve; } }

        public Int64 FadeTime { get; set; }
        public Int64 FadeDownTime { get; set; }
        /// <summary>
        /// When set, FadeTime2 overrides both FadeTime and FadeDownTime in GetFadeTime and
        /// GetFadeDownTime.
        /// </summary>
        public Int64? FadeTime2 { get; set; }

        public Int64 DelayTime
        {
            get { return ((IOutputValue)member).DelayTime; }
            set { ((IOutputValue)member).DelayTime = value; }
        }

        public Int64 DelayDownTime
        {
            get { return ((IOutputValue)member).DelayDownTime; }
            set { ((IOutputValue)member).DelayDownTime = value; }
        }

        public Int64? DelayTime2
        {
            get { return ((IOutputValue)member).DelayTime2; }
            set { ((IOutputValue)member).DelayTime2 = value; }
        }

        public Int64 GetDelayTime()
        {
            return ((IOutputValue)member).GetDelayTime();
        }

        public Int64 GetDelayDownTime()
        {
            return ((IOutputValue)member).GetDelayDownTime();
        }

        public Int64 GetFadeTime()
        {
            Int64? fade2 = FadeTime2;
            // Example: FadeTime 1000 with FadeTime2 250 gives 250; with FadeTime2 null it gives
            // 1000.
            return fade2.HasValue ? fade2.GetValueOrDefault() : FadeTime;
        }

        public Int64 GetFadeDownTime()
        {
            Int64? fade2 = FadeTime2;
            return fade2.HasValue ? fade2.GetValueOrDefault() : FadeDownTime;
        }

        public EOutputResult setOutputTime(Int64 timeInMsAbs, double delayPercent, double fadePercent, bool fadeIn, IMixerRegister register, IProcessable fader)
        {
            // A percentage of 1 or more, or NaN, ends the fade: the wrapped value outputs at full
            // fade and FADE_DONE is added to its result.
            if (fadePercent >= 1 || Double.IsNaN(fadePercent))
                return ((IOutputValue)member).setOutputTime(timeInMsAbs, delayPercent, 1, fadeIn, register, fader) | EOutputResult.FADE_DONE;

			var val = member.getPropertyValue(timeInMsAbs);
            // Only negative values are cut here, to 0, since values of 1 or more returned above.
            double fPercent = LumosTools.Limit(fadePercent, 0, 1);
            // A fade out reverses the factor so it falls toward 0, e.g. 0.3 becomes 0.7.
            if (!fadeIn)
                fPercent = 1.0 - fPercent;
            // The curve reshapes the factor, e.g. SquareCurve turns 0.7 into 0.49.
            if (FadeCurve != null)
                fPercent = FadeCurve.getFadeValue(fPercent);
            // An existing fade factor on the value is multiplied in rather than replaced, e.g.
            // 0.49 times 0.5 gives 0.245.
            if (val.FadePercent.HasValue)
                fPercent *= val.FadePercent.Value;
            val.FadePercent = fPercent;
            register.setPropertyValue(val);
            return EOutputResult.VALUE_SET | EOutputResult.CONTINUE_OUTPUT;
            
        }

        public IOutputValue clone()
        {
            // The clone gets its own copy of the wrapped value and the same fade times, but shares
            // this curve object.
            IPropertyValue val = (IPropertyValue)((IOutputValue)member).clone();
            FadeDecorator dec = new FadeDecorator(val, FadeTime, FadeDownTime, FadeTime2, FadeCurve);
            return dec;
        }

        public void start(FadeableContext context, RegisterTimestamp timestamp, UInt64 halTimestampOffset)
        {
            ((IOutputValue)member).start(context, timestamp, halTimestampOffset);
        }

        #endregion

        public IDeviceProperty Property
        {
            get { return ((IOutputValue)member).Property; }
        }

        public long ID
        {
            get { return ((IOutputValue)member).ID; }
        }
        public IPropertyValue getPropertyValue()
        {
            return ((IOutputValue)member).getPropertyValue();
        }

        public override string ToString()
        {
            // Only FadeTime is shown; FadeDownTime and FadeTime2 are left out.
            return member + ", Fade = " + FadeTime;
        }
    }
}
