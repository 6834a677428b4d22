/*
 * Produces a two-axis Lissajous motion by running two inner sine effects, e1 for X and e2 for Y,
 * and reading the first component of each at the same moment. Each axis keeps its frequency and
 * phase entirely in its inner sine. The two amplitudes are kept on this object and its base. The
 * named-parameter methods route each X or Y name to the right place, and parameter bounds come
 * from the inner sines or from a Position range of the driven property. PeriodicTime combines both
 * frequencies into the length of one closed figure, and GetPictureData samples that length for a
 * preview.
 */
using LumosLIB.Kernel.Log;
using LumosLIB.Kernel.Scene.Fanning;
using org.symefen.lumos.Kernel.PropertyValue.Attachable;
using org.symefen.lumos.Kernel.Scene.Fanning;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using org.symefen.lumos.Kernel.PropertyType;
using LumosLIB.Tools;

namespace org.symefen.lumos.Kernel.PropertyValue.Effect
{
    public class LissajousEffect : Abstract2DFrequentFunctionEffect
    {
        private static readonly ILumosLog log = LumosLogger.getInstance(typeof(LissajousEffect));

        /// <summary>
        /// Drives the X axis. FrequencyX and PhaseX read and write straight through to it, so
        /// changing e1 changes this effect.
        /// </summary>
        protected readonly SinusEffect e1;
        /// <summary>
        /// Drives the Y axis the same way, through FrequencyY and PhaseY.
        /// </summary>
        protected readonly SinusEffect e2;


        /// <summary>
        /// Used by cloning. Chaining to the parameterless constructor first builds fresh inner
        /// sines and a new id, and the six assignments then overwrite their defaults.
        /// </summary>
        protected LissajousEffect(object amplitudeX, object amplitudeY, object frequencyX, object frequencyY, object phaseX, object phaseY) : this()
        {
            AmplitudeX = amplitudeX;
            AmplitudeY = amplitudeY;
            FrequencyX = frequencyX;
            FrequencyY = frequencyY;
            PhaseX = phaseX;
            PhaseY = phaseY;
        }

        public LissajousEffect() : base(Guid.NewGuid().ToString())
        {
            // Both inner sines get unit amplitude that may go negative, so each supplies a raw
            // signed axis value. The X and Y amplitudes are stored on this effect, not on e1 or
            // e2.
            e1 = new SinusEffect { AmplitudeCanNegative = true, AmplitudeMin = -1, Amplitude = 1, AmplitudeMax = 1 };
            e2 = new SinusEffect { AmplitudeCanNegative = true, AmplitudeMin = -1, Amplitude = 1, AmplitudeMax = 1 };
            // Y starts at twice the X frequency, giving a 1:2 figure by default. This line reads
            // e1's frequency, so e1 must already be built when it runs.
            e2.Frequency = FannedValueManager.ToDouble(e1.Frequency, "Hz") * 2;
        }

        [UpdateParameter(false, false)]
        public override object FrequencyX
        {
            get { return e1.Frequency; }
            set { e1.Frequency = value; }
        }

        [UpdateParameter(false, false)]
        public override object FrequencyY
        {
            get { return e2.Frequency; }
            set { e2.Frequency = value; }
        }

        [UpdateParameter(false, false)]
        public override object PhaseX
        {
            get { return e1.Phase; }
            set { e1.Phase = value; }
        }

        [UpdateParameter(false, false)]
        public override object PhaseY
        {
            get { return e2.Phase; }
            set { e2.Phase = value; }
        }

        public override string Name
        {
            get { return "Lissajous"; }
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
                    // Frequencies are scaled by 10000 and truncated to int so that their greatest
                    // common divisor can be found, and digits beyond four decimals are dropped.
                    // Example: X at 0.1 Hz and Y at 0.2 Hz give 1000 and 2000, GCD 1000, d = 0.1
                    // Hz, and a period of 1000 / 0.1 = 10000 ms, after which both sines line up
                    // again.
                    const int scale = 10000;
                    var doubles1 = (int)(FannedValueManager.ToDouble(FrequencyY, "Hz") * scale);
                    var doubles2 = (int)(FannedValueManager.ToDouble(FrequencyX, "Hz") * scale);
                    var d1 = GCD(doubles1, doubles2);
                    double d = (double)d1 / scale;
                    return 1000 / d;
                }
                catch
                {
                    // A frequency that cannot be converted ends up here, and the period is
                    // reported as 0.
                    return 0;
                }
            }
        }

        /// <summary>
        /// Euclid's algorithm by repeated remainder. Example GCD(1000, 2000): 1000 % 2000 = 1000
        /// gives (2000, 1000), then 2000 % 1000 = 0 gives (1000, 0), so 1000 is returned. GCD(a, 0)
        /// returns a, and GCD(0, 0) returns 0.
        /// </summary>
        public static int GCD(int a, int b)
        {
            while (b != 0)
            {
                int nGcd = a % b;
                a = b;
                b = nGcd;
            }
            return a;
        }

        /// <summary>
        /// Amplitude presets go to the base and are also assigned here. Frequency and phase presets
        /// are forwarded to the matching inner sine under its own single-axis names FREQUENCY and
        /// PHASE, and that sine's result is returned.
        /// </summary>
        public override bool setPresetParameter(string name, object value)
        {
            switch (name)
            {
                case AMPLITUDE_X:
                    base.setPresetParameter(name, value);
                    AmplitudeX = value;
                    return true;
                case FREQUENCY_X:
                    return e1.setPresetParameter(FREQUENCY, value);
                case PHASE_X:
                    return e1.setPresetParameter(PHASE, value);
                case AMPLITUDE_Y:
                    base.setPresetParameter(name, value);
                    AmplitudeY = value;
                    return true;
                case FREQUENCY_Y:
                    return e2.setPresetParameter(FREQUENCY, value);
                case PHASE_Y:
                    return e2.setPresetParameter(PHASE, value);
                default:
                    return base.setPresetParameter(name, value);
            }
        }

        protected override void SetInitialValuesFromUsingContext()
        {
            base.SetInitialValuesFromUsingContext();
            // Applies only to a Position property with filter bounds. Each amplitude becomes half
            // the pan or tilt span; for example, pan bounds -90 and 90 give an X amplitude of 90.
            if (UsingPropertyContext.ValueType == typeof(Position) && UsingPropertyContext.HasFilterBounds)
            {
                var p = (Position)UsingPropertyContext.UpperBound;
                var l = (Position)UsingPropertyContext.LowerBound;

                setUsingTypeParameter(AMPLITUDE_X, (p.Pan - l.Pan) / 2);
                setUsingTypeParameter(AMPLITUDE_Y, (p.Tilt - l.Tilt) / 2);
            }
        }

        protected override double[] getEffectVector2D(long timeInMs)
        {
            // Both inner sines are sampled at the same time, and only the first component of each
            // result is used, X first and then Y.
            return new[] { e1.getEffectVector(timeInMs)[0], e2.getEffectVector(timeInMs)[0] };
        }

        protected override IEnumerable<AttachableParameter> ParametersInternal
        {
            get
            {
                // Default bounds of ±90 for the amplitude parameters. They are replaced by the
                // property's own Position bounds when it has them.
                var lowLimit = new Position(-90, -90);
                var upLimit = new Position(90, 90);
                if (UsingPropertyContext != null && UsingPropertyContext.ValueType == typeof(Position) && UsingPropertyContext.HasFilterBounds)
                {
                    lowLimit = (Position)UsingPropertyContext.LowerBound;
                    upLimit = (Position)UsingPropertyContext.UpperBound;
                }

                // Inner sine parameters are indexed by name so their unit, type and bounds can be
                // copied onto the X and Y variants. ToDictionary throws if two parameters share a
                // name.
                var e1Paras = e1.Parameters.ToDictionary(c => c.Name);
                var e2Paras = e2.Parameters.ToDictionary(c => c.Name);

                // This list replaces base.ParametersInternal rather than extending it, so this
                // override offers only these six parameters.
                List<AttachableParameter> result = new List<AttachableParameter>()
                {
                    new AttachableParameter(AMPLITUDE_X, null, typeof (NumericFannedValue)){ LowerBound = lowLimit.Pan, UpperBound = upLimit.Pan },
                    new AttachableParameter(AMPLITUDE_Y, null, typeof (NumericFannedValue)){ LowerBound = lowLimit.Tilt, UpperBound = upLimit.Tilt },
                    new AttachableParameter(FREQUENCY_X, e1Paras[FREQUENCY].Unit, e1Paras[FREQUENCY].ParameterType){ LowerBound = e1Paras[FREQUENCY].LowerBound, UpperBound = e1Paras[FREQUENCY].UpperBound, ValueType = Lumos.GUI.UICustomization.EUiValueType.LowValue},
                    new AttachableParameter(FREQUENCY_Y, e2Paras[FREQUENCY].Unit, e2Paras[FREQUENCY].ParameterType){ LowerBound = e2Paras[FREQUENCY].LowerBound, UpperBound = e2Paras[FREQUENCY].UpperBound, ValueType = Lumos.GUI.UICustomization.EUiValueType.LowValue},
                    new AttachableParameter(PHASE_X, e1Paras[PHASE].Unit, e1Paras[PHASE].ParameterType){ LowerBound = e1Paras[PHASE].LowerBound, UpperBound = e1Paras[PHASE].UpperBound, ValueType = Lumos.GUI.UICustomization.EUiValueType.Angle},
                    new AttachableParameter(PHASE_Y, e2Paras[PHASE].Unit, e2Paras[PHASE].ParameterType){ LowerBound = e2Paras[PHASE].LowerBound, UpperBound = e2Paras[PHASE].UpperBound, ValueType = Lumos.GUI.UICustomization.EUiValueType.Angle},
                };
                return result;
            }
        }

        protected override bool setParameterInternal(string name, object value)
        {
            // Values the manager cannot convert, and names not listed below, fall through to the
            // base implementation.
            if (FannedValueManager.getInstance().canConvertToValueInstance(value))
            {
                var fannedValue = FannedValueManager.getInstance().convertToValueInstance(value);
                switch (name)
                {
                    // Converted values replace whole properties. Frequency and phase writes reach
                    // the inner sines through the property setters.
                    case AMPLITUDE_X:
                        AmplitudeX = fannedValue;
                        return true;
                    case AMPLITUDE_Y:
                        AmplitudeY = fannedValue;
                        return true;
                    case FREQUENCY_X:
                        FrequencyX = fannedValue;
                        return true;
                    case FREQUENCY_Y:
                        FrequencyY = fannedValue;
                        return true;
                    case PHASE_X:
                        PhaseX = fannedValue;
                        return true;
                    case PHASE_Y:
                        PhaseY = fannedValue;
                        return true;
                }
            }
            return base.setParameterInternal(name, value);
        }

        protected override object getParameterInternal(string name)
        {
            // Unknown names leave value null, and null is still passed to the container
            // conversion.
            object value = null;
            switch (name)
            {
                case AMPLITUDE_X:
                    value = AmplitudeX;
                    break;
                case AMPLITUDE_Y:
                    value = AmplitudeY;
                    break;
                case FREQUENCY_X:
                    value = FrequencyX;
                    break;
                case FREQUENCY_Y:
                    value = FrequencyY;
                    break;
                case PHASE_X:
                    value = PhaseX;
                    break;
                case PHASE_Y:
                    value = PhaseY;
                    break;
            }

            // Every parameter, frequency and phase included, is returned with the Default UI value
            // type.
            return FannedValueManager.getInstance().convertToContainerInstance(value, Lumos.GUI.UICustomization.EUiValueType.Default);
        }

        public override double[,] GetPictureData(int dataCount)
        {
            // Row 0 holds Y and row 1 holds X, the reverse of the order returned by
            // getEffectVector2D.
            double[,] result = new double[2, dataCount];


            for (int i = 0; i < dataCount; i++)
            {
                // Samples are spaced evenly across one PeriodicTime, so the closed figure is drawn
                // once. For example, dataCount 4 with a 10000 ms period samples at 0, 2500, 5000
                // and 7500 ms.
                var ret = getEffectVector2D((long)((double)i / dataCount * PeriodicTime));

                result[0, i] = ret[1];
                result[1, i] = ret[0];
            }
            return result;
        }

        protected override AbstractEffect cloneAbstractEffect()
        {
            // Passes the six current values to the protected constructor, which builds a clone
            // with its own inner sines.
            LissajousEffect effect = new LissajousEffect(AmplitudeX, AmplitudeY, FrequencyX, FrequencyY, PhaseX, PhaseY);
            return effect;
        }
    }
}
