/*
 * Adds a frequency to the single-value function effect. Each frame the frequency is read and
 * passed to a per-instance MsDeltaSupport together with the frame time. The time it returns goes
 * to the subclass's getNormedEffectValue. That 0..1 result can be stretched to -1..1, and the base
 * class then scales it by the amplitude. Frequency and the sign flag are attachable parameters
 * listed with the base ones and read or written by name. When the effect is bound to a property,
 * SetInitialValuesFromUsingContext derives a starting amplitude from that property's bounds, and a
 * frequency change calls Reset on the trackers of fanned children.
 */
using Lumos.GUI.UICustomization;
using LumosLIB.Tools;
using org.symefen.lumos.Kernel.PropertyValue.Attachable;
using org.symefen.lumos.Kernel.PropertyValue.EffectVisalizationData;
using org.symefen.lumos.Kernel.Scene.Fanning;
using System;
using System.Collections.Generic;
using System.Linq;

namespace org.symefen.lumos.Kernel.PropertyValue.Effect
{
    public abstract class AbstractFrequentFunctionEffect : AbstractFunctionEffect
    {
        internal const string FREQUENCY = "Frequency";
        /// <summary>
        /// The exact string is the key matched in ParametersInternal, getParameterInternal and
        /// setParameterInternal, so editing it changes which parameter these methods recognise.
        /// </summary>
        internal const string AMPLITUDE_NEGATIVE = "+/- Ampliture";

        /// <param name="timeInMsRelative">
        /// In ms of last Effect Call
        /// </param>
        protected abstract double getNormedEffectValue(double timeInMsRelative);

        /// <summary>
        /// Subclasses return a new instance carrying their own values; cloneAbstractFunctionEffect
        /// then copies AmplitudeCanNegative onto it.
        /// </summary>
        protected abstract AbstractFrequentFunctionEffect cloneAbstractFrequentFunctionEffect();

        /// <summary>
        /// Holds per-instance timing state between frames: it is fed each frame time and frequency
        /// in getNormedEffectVector and is reset from a parent's AfterParameterSet.
        /// </summary>
        private readonly MsDeltaSupport msDelta = new MsDeltaSupport();

        protected AbstractFrequentFunctionEffect(object amplitude, object frequency, object phase) : base(amplitude, phase)
        {
            Frequency = frequency;
        }

        /// <summary>
        /// in HZ. Means: Occurrences per Second
        /// </summary>
        [UpdateParameter(true, false)]
        public object Frequency { get; set; }

        [UpdateParameter(true, false)]
        public bool AmplitudeCanNegative { get; set; }

        /// <summary>
        /// True lets SetInitialValuesFromUsingContext choose the +/- amplitude mode for bounds
        /// centred on zero; subclasses with a one-sided shape override it with false.
        /// </summary>
        protected virtual bool EffectIsSymetrical
        {
            get
            {
                return true;
            }
        }

        /// <returns>in ms per Occurrence</returns>
        public override double PeriodicTime
        {
            get
            {
                try
                {
                    // Period in ms is 1000 divided by the frequency, e.g. 0.5 Hz gives 2000 ms; a
                    // conversion exception yields 0, while 0 Hz yields infinity because double
                    // division does not throw.
                    return 1000 / FannedValueManager.ToDouble(Frequency, "Hz");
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
                // Frequency is offered from 0 to 15 Hz with the Hz UI type; its upper bound is
                // then marked OnlyFader.
                var frequency = new AttachableParameter(FREQUENCY, "Hz", typeof(LumosLIB.Kernel.Scene.Fanning.NumericFannedValue))
                {
                    LowerBound = 0.0,
                    UpperBound = 15.0,
                    ValueType = EUiValueType.UI_HZ
                };
                frequency.UpperBoundObject.OnlyFader = true;

                var amplitudeCanNegative = new AttachableParameter(AMPLITUDE_NEGATIVE, null, typeof(bool));

                // The frequency and sign-flag parameters are added to the base amplitude and phase
                // parameters.
                return base.ParametersInternal.Append(frequency, amplitudeCanNegative);
            }
        }

        /// <summary>
        /// Sealed, so every subclass gets these defaults. Colour properties get a fixed amplitude
        /// of 360. Numeric and Kelvin properties take it from their bounds: bounds -50..50 on a
        /// symmetrical effect sum to less than 0.0001, so the flag is set and the amplitude is (50
        /// - -50) / 2 = 50; bounds 0..255 give 255 and leave the flag unchanged.
        /// </summary>
        protected sealed override void SetInitialValuesFromUsingContext()
        {
            base.SetInitialValuesFromUsingContext();

            if (UsingPropertyContext.ValueType == typeof(PropertyType.LumosColor))
            {
                setUsingTypeParameter(AMPLITUDE, (double)360);
            }
            else
            {
                double? amplitudeUpper = null;
                double? amplitudeLower = null;

                if (UsingPropertyContext.ValueType == typeof(double) || UsingPropertyContext.ValueType == typeof(PropertyType.LumosDouble))
                {
                    amplitudeUpper = LumosTools.TryConvertToDouble(UsingPropertyContext.UpperBound);
                    amplitudeLower = LumosTools.TryConvertToDouble(UsingPropertyContext.LowerBound);
                }
                // Kelvin bounds are used only when both really are Kelvin instances; if either
                // conversion throws, both values are cleared so no amplitude is derived from half
                // a pair.
                if (UsingPropertyContext.ValueType == typeof(PropertyType.Kelvin) 
                    && UsingPropertyContext.LowerBound is PropertyType.Kelvin 
                    && UsingPropertyContext.UpperBound is PropertyType.Kelvin)
                {
                    var u = (PropertyType.Kelvin)UsingPropertyContext.UpperBound;
                    var l = (PropertyType.Kelvin)UsingPropertyContext.LowerBound;
                    try
                    {
                        amplitudeUpper = u.ToDouble();
                        amplitudeLower = l.ToDouble();
                    }
                    catch (Exception ex)
                    {
                        Log.Debug("Unable to calculate Amplitude from Kelvin UB: {0} and LB: {1}: {2}", ex, u, l, ex.Message);
                        amplitudeLower = amplitudeUpper = null;
                    }
                }
                // If either bound is missing, the amplitude keeps whatever the base class set.
                if (amplitudeUpper != null && amplitudeLower != null)
                {
                    if (EffectIsSymetrical
                        && amplitudeLower < 0
                        && amplitudeUpper > 0
                        && Math.Abs(amplitudeLower.Value + amplitudeUpper.Value) < 0.0001)
                    {
                        setUsingTypeParameter(AMPLITUDE_NEGATIVE, true);
                        setUsingTypeParameter(AMPLITUDE, (amplitudeUpper - amplitudeLower) / 2);
                    }
                    else
                    {
                        setUsingTypeParameter(AMPLITUDE, (amplitudeUpper - amplitudeLower));
                    }

                }
            }
        }

        /// <summary>
        /// The frequency is converted without a try here, unlike in PeriodicTime and
        /// EffectVectorFrequency. The subclass receives the tracker's returned time, not the raw
        /// frame time, and that same time is returned with the vector.
        /// </summary>
        protected sealed override EffectVectorTimeValue getNormedEffectVector(long timeInMs)
        {
            var frequency = FannedValueManager.ToDouble(Frequency, "Hz");
            var deltaMs = msDelta.Update(timeInMs, frequency);

            // normed value (0..1)
            double v = getNormedEffectValue(deltaMs);

            // Value can be negative
            if (AmplitudeCanNegative) v = v * 2 - 1;
            
            // With the flag set, e.g. 0.25 becomes -0.5; getEffectVector in the base later
            // multiplies this single element by the amplitude.
            return new EffectVectorTimeValue(new double[] { v }, deltaMs);
        }

        /// <summary>
        /// A null frequency, or one that fails to convert, falls back to the base value, which is
        /// null in AbstractFunctionEffect and is replaced by 1 in getEffectVector.
        /// </summary>
        protected sealed override double? EffectVectorFrequency
        {
            get
            {
                if (Frequency == null)
                {
                    return base.EffectVectorFrequency;
                }
                else
                {
                    try
                    {
                        return FannedValueManager.ToDouble(Frequency, "Hz");
                    }
                    catch (Exception e)
                    {
                        Log.Debug("Exception {0} in EffectVectorFrequency for Value {1} / {2}", e.Message, Frequency.GetType(), Frequency);
                        return base.EffectVectorFrequency;
                    }
                }
            }
        }

        /// <summary>
        /// Frequency and phase are wrapped as container instances with their UI types, and the sign
        /// flag is returned as a plain bool; the phase branch here is matched before the base class
        /// sees the name.
        /// </summary>
        protected override object getParameterInternal(string name)
        {
            if (name.Equals(FREQUENCY))
                return FannedValueManager.getInstance().convertToContainerInstance(Frequency, EUiValueType.UI_HZ);
            else if (name.Equals(PHASE))
                return FannedValueManager.getInstance().convertToContainerInstance(Phase, EUiValueType.UI_RELATIVE_COMPARABLE);
            else if (name.Equals(AMPLITUDE_NEGATIVE))
                return AmplitudeCanNegative;
            else
                return base.getParameterInternal(name);
        }

        /// <summary>
        /// Frequency is stored without the canConvertToValueInstance check that the base applies to
        /// amplitude and phase. A value that cannot be read as a bool returns false and leaves the
        /// flag unchanged.
        /// </summary>
        protected override bool setParameterInternal(string name, object value)
        {
            if (name.Equals(FREQUENCY))
            {
                Frequency = FannedValueManager.getInstance().convertToValueInstance(value);
                return true;
            }
            else if (name.Equals(AMPLITUDE_NEGATIVE))
            {
                bool b;
                if (LumosTools.TryConvertToBool(value, out b))
                {
                    AmplitudeCanNegative = b;
                    return true;
                }
                else
                {
                    return false;
                }
            }
            else
                return base.setParameterInternal(name, value);
        }

        /// <summary>
        /// Sealed, so every clone passes through here: the subclass builds the instance, this
        /// copies the flag, and AbstractFunctionEffect copies the amplitude limits.
        /// </summary>
        protected sealed override AbstractFunctionEffect cloneAbstractFunctionEffect()
        {
            var clone = cloneAbstractFrequentFunctionEffect();
            clone.AmplitudeCanNegative = AmplitudeCanNegative;
            return clone;
        }

        protected override void AfterParameterSet(AttachableParameter parameter, object value)
        {
            base.AfterParameterSet(parameter, value);

            // Only a frequency change resets anything; OfType skips children that are not
            // frequency effects, so their trackers are left alone.
            if (FREQUENCY.Equals(parameter.Name))
            {
                // sync cache
                FannedChildren.OfType<AbstractFrequentFunctionEffect>().ForEach(c => c.msDelta.Reset());
            }
        }
    }
}
