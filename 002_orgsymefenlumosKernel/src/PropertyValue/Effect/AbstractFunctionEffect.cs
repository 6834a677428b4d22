/*
 * Base for effects that give one value per frame from a time function. getEffectVector asks the
 * subclass for a normed vector and stores an unscaled copy in lastEffectVector with the period,
 * frequency and phase. It then multiplies each element by the amplitude and returns the result.
 * Amplitude and phase are attachable parameters. The amplitude limits come from the bound property
 * through InitParameterBoundaries, and ParametersInternal reads them. Preview data samples the
 * same getEffectVector over two periods.
 */
using org.symefen.lumos.Kernel.Log;
using org.symefen.lumos.Kernel.PropertyValue.EffectVisalizationData;
using org.symefen.lumos.Kernel.PropertyType;
using org.symefen.lumos.Kernel.PropertyValue.Attachable;
using org.symefen.lumos.Kernel.Scene.Fanning;
using LumosLIB.Tools;
using System;
using System.Collections.Generic;
using System.Linq;
using Lumos.GUI.UICustomization;

namespace org.symefen.lumos.Kernel.PropertyValue.Effect
{

    public abstract class AbstractFunctionEffect : AbstractEffect, ILastEffectVector
    {
        internal const string AMPLITUDE = "Amplitude";
        internal const string PHASE = "Phase";

        /// <summary>
        /// Reassigned on every getEffectVector call and holds the vector before amplitude scaling,
        /// so readers see normed values.
        /// </summary>
        public EffectVector lastEffectVector = null;

        /// <param name="timeInMs">
        /// In ms of last Frame
        /// </param>
        protected abstract EffectVectorTimeValue getNormedEffectVector(long timeInMs);

        protected abstract AbstractFunctionEffect cloneAbstractFunctionEffect();

        /// <summary>
        /// Each instance gets a fresh GUID string as its identifier, including clones and fanned
        /// children.
        /// </summary>
        protected AbstractFunctionEffect(object amplitude, object phase) : base(Guid.NewGuid().ToString())
        {
            Amplitude = amplitude;
            Phase = phase;
        }

        [UpdateParameter(true, false)]
        public object Amplitude { get; set; }

        /// <summary>
        /// Limits for the amplitude parameter, copied by cloneAbstractEffect; they stay null unless
        /// the property is a colour or a double with both bounds.
        /// </summary>
        public double? AmplitudeMax { get; set; }
        public double? AmplitudeMin { get; set; }

        [UpdateParameter(true, false)]
        public object Phase { get; set; }

        public EffectVector LastEffectVector
        {
            get
            {
                return lastEffectVector;
            }
        }

        protected override void SetParameterBoundariesFromUsingContext()
        {
            base.SetParameterBoundariesFromUsingContext();
            InitParameterBoundaries();
        }

        /// <summary>
        /// Colour gets 0..720. A bounded double gets plus or minus twice its largest absolute
        /// bound, e.g. bounds -10..100 give -200..200. Other types keep earlier values.
        /// </summary>
        private void InitParameterBoundaries()
        {
            if (UsingPropertyContext.ValueType == typeof(PropertyType.LumosColor))
            {
                AmplitudeMin = 0;
                AmplitudeMax = (double)720;
            }
            else if (UsingPropertyContext.ValueType == typeof(double)
                && UsingPropertyContext.UpperBound != null
                && UsingPropertyContext.LowerBound != null)
            {
                var upperBoundFanned = Convert.ToDouble(UsingPropertyContext.UpperBound);
                var lowerBoundFanned = Convert.ToDouble(UsingPropertyContext.LowerBound);

                var a = Math.Max(Math.Abs(lowerBoundFanned), Math.Abs(upperBoundFanned)) * 2;

                AmplitudeMin = -a;
                AmplitudeMax = a;
            }
        }

        protected override IEnumerable<AttachableParameter> ParametersInternal
        {
            get
            {
                // Built anew on each read, so it reflects the current AmplitudeMin and
                // AmplitudeMax; phase spans 0 to 1080 degrees.
                var amplitude = new AttachableParameter(AMPLITUDE, null, typeof(LumosLIB.Kernel.Scene.Fanning.NumericFannedValue))
                {
                    LowerBound = AmplitudeMin,
                    UpperBound = AmplitudeMax
                };

                var phase = new AttachableParameter(PHASE, "°", typeof(LumosLIB.Kernel.Scene.Fanning.NumericFannedValue))
                {
                    LowerBound = 0.0,
                    UpperBound = 1080.0,
                    ValueType = EUiValueType.UI_RELATIVE_COMPARABLE
                };
                phase.UpperBoundObject.OnlyFader = true;

                yield return amplitude;
                yield return phase;
            }
        }

        /// <summary>
        /// One output channel, matching the single-element vectors from the frequency subclass.
        /// </summary>
        public override int Cardinality
        {
            get
            {
                return 1;
            }
        }

        /// <summary>
        /// Values that cannot be converted, and names other than amplitude and phase, are passed to
        /// the base class.
        /// </summary>
        protected override bool setParameterInternal(string name, object value)
        {
            if (FannedValueManager.getInstance().canConvertToValueInstance(value))
            {
                var fannedValue = FannedValueManager.getInstance().convertToValueInstance(value);
                switch (name)
                {
                    case AMPLITUDE:
                        Amplitude = fannedValue;
                        return true;
                    case PHASE:
                        Phase = fannedValue;
                        return true;
                }
            }
            return base.setParameterInternal(name, value);
        }

        /// <summary>
        /// Names other than amplitude and phase are not passed to the base; they convert null with
        /// the default UI type.
        /// </summary>
        protected override object getParameterInternal(string name)
        {
            object value = null;
            EUiValueType targetType = EUiValueType.UI_DEFAULT;

            switch (name)
            {
                case AMPLITUDE:
                    value = Amplitude;
                    break;
                case PHASE:
                    value = Phase;
                    targetType = EUiValueType.UI_RELATIVE_COMPARABLE;
                    break;
            }
            return FannedValueManager.getInstance().convertToContainerInstance(value, targetType);
        }

        public sealed override double[] GetEffectVector()
        {
            // Uses Timestamp's real-time millisecond delta as the frame time.
            return GetEffectVector(Timestamp.RealTimestampMillisecondsDelta);
        }

        public double[] GetEffectVector(long timeInMs)
        {
            return getEffectVector(timeInMs);
        }

        public double[] getEffectVector(long timeInMs)
        {
            var vector = getNormedEffectVector(timeInMs);

            // The vector is cloned before it is recorded because the loop below scales the same
            // array in place.
            lastEffectVector = new EffectVector(
                    vector.Time,
                    PeriodicTime,
                    EffectVectorFrequency ?? 1,
                    FannedValueManager.ToDouble(Phase, "Hz"),
                    (double[])vector.Vector.Clone());

            // The amplitude is converted on every call, so changes apply at the next frame; e.g.
            // normed 0.5 with amplitude 100 returns 50.
            double theAmplitude = FannedValueManager.ToDouble(Amplitude, "Hz");

            for (int i = 0; i < vector.Vector.Length; i++)
            {
                vector.Vector[i] = vector.Vector[i] * theAmplitude;
            }

            return vector.Vector;
        }

        protected virtual double? EffectVectorFrequency
        {
            get
            {
                return null;
            }
        }

        protected sealed override AbstractEffect getFannedChild()
        {
            // Children come from the parameterless constructor of the runtime type, so every
            // concrete subclass needs one, and children start with that constructor's defaults
            // rather than this instance's values.
            AbstractFunctionEffect instanceForChild = (AbstractFunctionEffect)Activator.CreateInstance(GetType());
            return instanceForChild;
        }

        public sealed override double[,] GetPictureData(int dataCount)
        {
            return getPictureData(dataCount, PeriodicTime);
        }

        /// <summary>
        /// Samples dataCount points over two periods: a 2000 ms period with 100 points gives 40 ms
        /// steps covering 0..3960 ms. Each sample runs the full getEffectVector, so it also
        /// overwrites lastEffectVector and updates any time tracker that getNormedEffectVector
        /// uses.
        /// </summary>
        internal double[,] getPictureData(int dataCount, double periodicTime)
        {
            double[,] pictureData = new double[1, dataCount];

            var representingPeriodicTime = periodicTime * 2;
            var representingDistance = representingPeriodicTime / dataCount;

            for (int i = 0; i < dataCount; i++)
            {
                pictureData[0, i] = getEffectVector((long)(representingDistance * i))[0];
            }

            return pictureData;
        }

        protected sealed override AbstractEffect cloneAbstractEffect()
        {
            // Subclasses clone through cloneAbstractFunctionEffect, and this adds the amplitude
            // limits, which subclass constructors do not take.
            var clone = cloneAbstractFunctionEffect();
            clone.AmplitudeMax = AmplitudeMax;
            clone.AmplitudeMin = AmplitudeMin;
            return clone;
        }
    }
}
