/*
 * Produces a two-level pulse: within each cycle the normed value is 0 for a leading share and 1
 * for the rest. The share comes from PulsePause. This class adds PulsePause to the inherited
 * amplitude, frequency and phase parameters, and reads and writes it under the name "Pulse Pause"
 * with case ignored.
 */
using LumosLIB.Kernel.Log;
using LumosLIB.Kernel.Scene.Fanning;
using org.symefen.lumos.Kernel.PropertyValue.Attachable;
using org.symefen.lumos.Kernel.Scene.Fanning;
using System.Collections.Generic;
using LumosLIB.Tools;
using System;
using Lumos.GUI.UICustomization;

namespace org.symefen.lumos.Kernel.PropertyValue.Effect
{
    public class RectangleEffect : AbstractFrequentFunctionEffect
    {
        private static readonly ILumosLog log = LumosLogger.getInstance(typeof(RectangleEffect));

        /// <summary>
        /// Private. Used by the public constructor, whose defaults are amplitude 100, frequency
        /// 0.1, phase 0 and pulse pause 1, and by cloning.
        /// </summary>
        private RectangleEffect(object amplitude, object frequency, object phase, object pulsePause) : base(amplitude, frequency, phase)
        {
            PulsePause = pulsePause;
        }

        public RectangleEffect() : this(100d, 0.1d, 0d, 1d)
        {
        }

        [UpdateParameter(true, false)]
        public object PulsePause { get; set; }

        protected override IEnumerable<AttachableParameter> ParametersInternal
        {
            // Pulse Pause is offered as a duration with bounds 0.1 to 10.
            get { return base.ParametersInternal.Append(new AttachableParameter("Pulse Pause", null, typeof(NumericFannedValue)) { LowerBound = 0.1, UpperBound = 10.0, ValueType = EUiValueType.Duration }); }
        }

        protected override object getParameterInternal(string name)
        {
            if (name.EqualsIgnoreCase("Pulse Pause", true)) return FannedValueManager.getInstance().convertToContainerInstance(PulsePause, EUiValueType.Duration);
            return base.getParameterInternal(name);
        }

        protected override bool setParameterInternal(string name, object value)
        {
            if (name.EqualsIgnoreCase("Pulse Pause", true))
            {
                PulsePause =  FannedValueManager.getInstance().convertToValueInstance(value);
                return true;
            }
            return base.setParameterInternal(name, value);
        }

        protected override double getNormedEffectValue(double timeInMsRelative)
        {
            // PulsePause is read as the ratio of low time to high time, and pulse / (pulse + 1)
            // gives the low share of a cycle. Example: 1 gives 0.5, so half the cycle is at 0, and
            // 3 gives 0.75. A value of zero or below skips the low part and always returns 1.
            double pulse = FannedValueManager.ToDouble(PulsePause, "Hz");
            if (pulse > 0)
            {
                pulse = pulse / (pulse + 1);
                // Position in the cycle, in [0, 1). 1000 units of relative time make one cycle,
                // and the phase in degrees shifts it. Example: time 250 with phase 90 gives 0.25 +
                // 0.25 = 0.5.
                var x = timeInMsRelative / 1000 + FannedValueManager.ToDouble(Phase, "Hz") / 360d;
                x = x % 1;
                if (x < 0) x += 1;
                if (x < pulse)
                {
                    return 0;
                }
            }
            return 1;
        }


        public override string Name
        {
            get { return "Rectangle"; }
        }

        protected override ILumosLog Log
        {
            get { return log; }
        }

        protected override AbstractFrequentFunctionEffect cloneAbstractFrequentFunctionEffect()
        {
            RectangleEffect effect = new RectangleEffect(Amplitude, Frequency, Phase, PulsePause);
            return effect;
        }
    }
}
