/*
 * Produces a trapezoid wave over a cycle of four timed segments in milliseconds: a linear rise
 * from 0 to 1, a pause at 1, a linear fall back to 0 and a pause at 0. Unlike the frequency-based
 * effects, its period is the sum of these four durations. PeriodicTime reports that period, and
 * getNormedEffectVector uses it to place a time inside the cycle. The durations are named
 * parameters, looked up by lower-cased name, alongside the inherited amplitude and phase.
 * Amplitude is seeded from the driven property's range.
 */
using LumosLIB.Kernel.Log;
using LumosLIB.Kernel.Scene.Fanning;
using org.symefen.lumos.Kernel.PropertyValue.Attachable;
using org.symefen.lumos.Kernel.Scene.Fanning;
using System;
using System.Collections.Generic;
using System.Linq;

namespace org.symefen.lumos.Kernel.PropertyValue.Effect
{
    public class TrapezoidEffect : AbstractFunctionEffect
    {
        static readonly ILumosLog log = LumosLogger.getInstance(typeof(TrapezoidEffect));

        /// <summary>
        /// Private. Used by the public constructor, whose defaults are amplitude 100, phase 0 and
        /// 1000 ms for every segment, and by cloning.
        /// </summary>
        private TrapezoidEffect(object amplitude, object phase, object fadePauseTop, object fadePauseBottom, object fadeUpTime, object fadeDownTime) : base(amplitude, phase)
        {
            FadePauseTop = fadePauseTop;
            FadePauseBottom = fadePauseBottom;
            FadeUpTime = fadeUpTime;
            FadeDownTime = fadeDownTime;
        }

        public TrapezoidEffect() : this(100.0,0.0, 1000.0, 1000.0, 1000.0, 1000.0)
        {
        }

        /// <summary>
        /// Zeitangabe (in ms)
        /// </summary>        
        [UpdateParameter(true, false)]
        public object FadePauseTop { get; set; }
        /// <summary>
        /// Duration of the hold at 0 after the fall, exposed as "Pause Bottom".
        /// </summary>
        [UpdateParameter(true, false)]
        public object FadePauseBottom { get; set; }
        /// <summary>
        /// Duration of the rise from 0 to 1, exposed as "Fade Up Time".
        /// </summary>
        [UpdateParameter(true, false)]
        public object FadeUpTime { get; set; }
        /// <summary>
        /// Duration of the fall from 1 to 0, exposed as "Fade Down Time".
        /// </summary>
        [UpdateParameter(true, false)]
        public object FadeDownTime { get; set; }

        public override string Name
        {
            get { return "Trapezoid"; }
        }

        protected override ILumosLog Log
        {
            get { return log; }
        }

        public override double PeriodicTime
        {
            get
            {
                try
                {
                    // The cycle length is the plain sum of the four segments, 4000 ms with the
                    // defaults. A value that cannot be converted gives 0.
                    return new[] {
                        FannedValueManager.ToDouble(FadeUpTime, "ms"),
                        FannedValueManager.ToDouble(FadePauseTop, "ms"),
                        FannedValueManager.ToDouble(FadeDownTime, "ms"),
                        FannedValueManager.ToDouble(FadePauseBottom, "ms") }
                    .Sum();
                }
                catch
                {
                    return 0;
                }
            }
        }

        protected override IEnumerable<AttachableParameter> ParametersInternal
        {
            get
            {
                // Extends the inherited parameter list. Each duration is bounded to 0 to 100000
                // ms.
                var result = new List<AttachableParameter>(base.ParametersInternal)
                {                    
                        new AttachableParameter("Fade Up Time", "ms", typeof(NumericFannedValue)){LowerBound = 0.0, UpperBound = 100000.0, ValueType = Lumos.GUI.UICustomization.EUiValueType.Duration },
                        new AttachableParameter("Fade Down Time", "ms", typeof(NumericFannedValue)){LowerBound = 0.0, UpperBound = 100000.0, ValueType = Lumos.GUI.UICustomization.EUiValueType.Duration},
                        new AttachableParameter("Pause Top", "ms", typeof(NumericFannedValue)){LowerBound = 0.0, UpperBound = 100000.0, ValueType = Lumos.GUI.UICustomization.EUiValueType.Duration },
                        new AttachableParameter("Pause Bottom", "ms", typeof(NumericFannedValue)){LowerBound = 0.0, UpperBound = 100000.0, ValueType = Lumos.GUI.UICustomization.EUiValueType.Duration},
                };

                return result;
            }
        }

        protected override object getParameterInternal(string name)
        {
            object value = null;
            // Names are lower-cased first, so lookups ignore case. Other names go to the base.
            switch (name.ToLowerInvariant())
            {
                case "fade up time":
                    value = FadeUpTime;
                    break;
                case "fade down time":
                    value = FadeDownTime;
                    break;
                case "pause top":
                    value = FadePauseTop;
                    break;
                case "pause bottom":
                    value = FadePauseBottom;
                    break;
                default:
                    return base.getParameterInternal(name);

            }

            // All four durations are returned as duration-type containers.
            return FannedValueManager.getInstance().convertToContainerInstance(value,Lumos.GUI.UICustomization.EUiValueType.Duration);
        }

        protected override bool setParameterInternal(string name, object value)
        {
            // Unconvertible values and unknown names fall back to the base.
            if (FannedValueManager.getInstance().canConvertToValueInstance(value))
            {
                var fannedValue = FannedValueManager.getInstance().convertToValueInstance(value);
                switch (name.ToLowerInvariant())
                {
                    case "fade up time":
                        FadeUpTime = fannedValue;
                        return true;
                    case "fade down time":
                        FadeDownTime = fannedValue;
                        return true;
                    case "pause top":
                        FadePauseTop = fannedValue;
                        return true;
                    case "pause bottom":
                        FadePauseBottom = fannedValue;
                        return true;
                }
            }
            return base.setParameterInternal(name, value);
        }

        protected override void SetInitialValuesFromUsingContext()
        {
            base.SetInitialValuesFromUsingContext();
            // A double property with filter bounds gets its full span as amplitude; for example,
            // bounds 0 and 100 give 100. A Color property gets 255. Other types keep what the base
            // set.
            if (UsingPropertyContext.ValueType == typeof(double) && UsingPropertyContext.HasFilterBounds)
            {
                setUsingTypeParameter(AMPLITUDE, (double) UsingPropertyContext.UpperBound - (double) UsingPropertyContext.LowerBound);
            }
            else if (UsingPropertyContext.ValueType == typeof(System.Drawing.Color))
            {
                setUsingTypeParameter(AMPLITUDE, 255.0);
            }
        }

        protected override AbstractFunctionEffect cloneAbstractFunctionEffect()
        {
            TrapezoidEffect effect = new TrapezoidEffect(Amplitude, Phase, FadePauseTop, FadePauseBottom, FadeUpTime, FadeDownTime);
            return effect;
        }
        protected override PropertyValue.EffectVectorTimeValue getNormedEffectVector(long timeInMs)
        {
            // Stays 0 when the time lies in the bottom pause, because no branch below handles that
            // segment.
            double value = 0;
            var rangeUp = FannedValueManager.ToDouble(FadeUpTime, "ms");
            var pauseTop = FannedValueManager.ToDouble(FadePauseTop, "ms");
            var rangeDown = FannedValueManager.ToDouble(FadeDownTime, "ms");
            var pauseBottom = FannedValueManager.ToDouble(FadePauseBottom, "ms");
            var rangesSum = rangeUp + pauseTop + rangeDown + pauseBottom;
            // The phase, in degrees, shifts time by that share of the cycle. With the defaults (a
            // 4000 ms cycle), a phase of 90 adds 1000 ms.
            var relativeTimeInMs = timeInMs + FannedValueManager.ToDouble(Phase, "Hz") / 360 * rangesSum;
            relativeTimeInMs = relativeTimeInMs % rangesSum;
            // Negative remainders are moved back into [0, cycle).
            if (relativeTimeInMs < 0) relativeTimeInMs += rangesSum;
            // Example with 1000 ms per segment: 500 ms gives 0.5 on the rise, 1500 gives 1, 2500
            // gives 0.5 on the fall and 3500 stays 0. The > 0 checks skip a zero-length rise or
            // fall, so that time moves on to the next segment instead of dividing by zero.
            if (relativeTimeInMs < rangeUp && rangeUp > 0)
                value = relativeTimeInMs / rangeUp;
            else if (relativeTimeInMs < rangeUp + pauseTop)
                value = 1;
            else if (relativeTimeInMs < rangeUp + pauseTop + rangeDown && rangeDown > 0)
                value = 1 - (relativeTimeInMs - rangeUp - pauseTop) / rangeDown;
            // The normed value in [0, 1] is returned together with the original, unshifted time.
            return new PropertyValue.EffectVectorTimeValue(new[] { value }, timeInMs);
        }
    }
}
