/*
 * Circle effect for Position properties. It returns the cosine and sine of one angle for the X and
 * Y axes, and the amplitude limits use pan and tilt. Frequency and phase are single parameters
 * that write both axis values of the 2D base. Each frame, getEffectVector2D adds a phase offset to
 * the time from the base's msDelta tracker and places the sum in a 1000-unit cycle for GetXY.
 * Parameter limits and starting amplitudes come from the property's filter bounds when it has
 * them.
 */
using org.symefen.lumos.Kernel.Scene.Fanning;
using LumosLIB.Kernel.Log;
using org.symefen.lumos.Kernel.PropertyType;
using org.symefen.lumos.Kernel.PropertyValue.Attachable;
using System;
using System.Collections.Generic;

namespace org.symefen.lumos.Kernel.PropertyValue.Effect
{
    public class CircleEffect : Abstract2DFrequentFunctionEffect
    {
        /// <summary>
        /// Used by fanned children: amplitude 100 on both axes, 0.1 Hz and phase 0.
        /// </summary>
        public CircleEffect() : this(100.0, 100.0, 0.1, 0.0) { }

        protected CircleEffect(object amplitudeX, object amplitudeY, object frequency, object phase) : base(Guid.NewGuid().ToString())
        {
            AmplitudeX = amplitudeX;
            AmplitudeY = amplitudeY;
            Frequency = frequency;
            Phase = phase;
        }

        // Member variables
        private static readonly ILumosLog log = LumosLogger.getInstance(typeof(CircleEffect));
        public override string Name
        {
            get
            {
                return "Circle";
            }
        }

        protected override ILumosLog Log
        {
            get
            {
                return log;
            }
        }

        /// <summary>
        /// The getter reads only the X value, and setting it writes the same object to both axes so
        /// they run at one rate.
        /// </summary>
        [UpdateParameter(true, false)]
        public object Frequency
        {
            get
            {
                return FrequencyX;
            }
            set
            {
                FrequencyX = value;
                FrequencyY = value;
            }
        }

        /// <summary>
        /// The same pairing as Frequency: one phase drives both axes, so the 90-degree offset
        /// between X and Y comes only from cosine versus sine.
        /// </summary>
        [UpdateParameter(true, false)]
        public object Phase
        {
            get
            {
                return PhaseX;
            }
            set
            {
                PhaseX = value;
                PhaseY = value;
            }
        }

        /// <summary>
        /// Samples one full turn in dataCount equal steps, e.g. 4 points give angles 0, 90, 180 and
        /// 270 degrees. This differs from the two-period sampling of single-value effects and does
        /// not touch msDelta.
        /// </summary>
        public sealed override double[,] GetPictureData(int dataCount)
        {
            double[,] pictureData = new double[2, dataCount];

            for (int i = 0; i < dataCount; i++)
            {
                var xy = GetXY(i, dataCount);
                // The preview takes Y in row 0 and X in row 1, as the other 2D effects do.
                pictureData[0, i] = xy[1];
                pictureData[1, i] = xy[0];
            }

            return pictureData;
        }

        protected override double[] getEffectVector2D(long timeInMs)
        {
            var frequency = FannedValueManager.ToDouble(Frequency, "Hz");
            var phase = FannedValueManager.ToDouble(Phase, "Hz");

            // Phase in degrees becomes an offset within a 1000-unit cycle, e.g. 90 degrees gives
            // 250.
            double pos = 1000 * phase / 360;

            // does not depend on amplitude!
            var time = msDelta.Update(timeInMs, frequency);

            // Tracker time plus offset is wrapped with % 1000 against a period of 1000, e.g. time
            // 900 with phase 90 gives 150, an angle of 54 degrees.
            return GetXY((time + pos)%1000, 1000);
        }

        /// <summary>
        /// The angle is 2π times time divided by periodTime, and results pass through float, so
        /// they carry single precision; if anything throws, it is logged and both values stay 0.
        /// </summary>
        public double[] GetXY(double time, double periodTime)
        {
            double x = 0;
            double y = 0;
            try
            {
                x = ((float)Math.Cos(2 * time * Math.PI / periodTime));

                y = ((float)Math.Sin(2 * time * Math.PI / periodTime));
            }
            catch (Exception ex)
            {
                log.Error("", ex);
            }
            // The order is cosine first, then sine, so index 0 is the cosine.
            return new double[] { x, y };
        }

        /// <summary>
        /// Amplitude limits are the pan and tilt of the property's filter bounds when it is a
        /// Position with filter bounds, otherwise -90..90. The frequency here has no unit string,
        /// and the phase upper bound is not marked OnlyFader.
        /// </summary>
        protected override IEnumerable<AttachableParameter> ParametersInternal
        {
            get
            {
                var frequency = new AttachableParameter(FREQUENCY, null, typeof(LumosLIB.Kernel.Scene.Fanning.NumericFannedValue))
                {
                    LowerBound = 0.0,
                    UpperBound = 15.0,
                    ValueType = Lumos.GUI.UICustomization.EUiValueType.UI_HZ
                };
                frequency.UpperBoundObject.OnlyFader = true;

                Position MinPositionDefinition = new Position(-90, -90);
                Position MaxPositionDefinition = new Position(90, 90);

                // The null check is needed because the parameters can be listed before the effect
                // is bound to a property.
                if (UsingPropertyContext != null && UsingPropertyContext.ValueType == typeof(Position)
                    && UsingPropertyContext.HasFilterBounds)
                {
                    MinPositionDefinition = (Position)UsingPropertyContext.LowerBound;
                    MaxPositionDefinition = (Position)UsingPropertyContext.UpperBound;
                }
                List<AttachableParameter> parameters = new List<AttachableParameter>();

                parameters.Add(new AttachableParameter(AMPLITUDE_X, null, typeof(LumosLIB.Kernel.Scene.Fanning.NumericFannedValue))
                {
                    LowerBound = MinPositionDefinition.Pan,
                    UpperBound = MaxPositionDefinition.Pan
                });
                parameters.Add(new AttachableParameter(AMPLITUDE_Y, null, typeof(LumosLIB.Kernel.Scene.Fanning.NumericFannedValue))
                {
                    LowerBound = MinPositionDefinition.Tilt,
                    UpperBound = MaxPositionDefinition.Tilt
                });
                parameters.Add(frequency);


                var phase = new AttachableParameter(PHASE, "°", typeof(LumosLIB.Kernel.Scene.Fanning.NumericFannedValue))
                {
                    LowerBound = 0.0,
                    UpperBound = 1080.0,
                    ValueType = Lumos.GUI.UICustomization.EUiValueType.UI_RELATIVE_COMPARABLE
                };

                parameters.Add(phase);

                return parameters;
            }
        }

        protected override bool setParameterInternal(string name, object value)
        {
            // Values that cannot be converted, and other names, go to the base; setting FREQUENCY
            // or PHASE here writes both axes.
            if (FannedValueManager.getInstance().canConvertToValueInstance(value))
            {
                var fannedValue = FannedValueManager.getInstance().convertToValueInstance(value);
                switch (name)
                {
                    case AMPLITUDE_X:
                        AmplitudeX = fannedValue;
                        return true;
                    case AMPLITUDE_Y:
                        AmplitudeY = fannedValue;
                        return true;
                    case FREQUENCY:
                        Frequency = fannedValue;
                        return true;
                    case PHASE:
                        Phase = fannedValue;
                        return true;
                }
            }
            return base.setParameterInternal(name, value);
        }

        /// <summary>
        /// Frequency and phase carry their UI types; unknown names convert null with the default
        /// type.
        /// </summary>
        protected override object getParameterInternal(string name)
        {
            object value = null;
            Lumos.GUI.UICustomization.EUiValueType targetType =Lumos.GUI.UICustomization.EUiValueType. UI_DEFAULT;

            switch (name)
            {
                case AMPLITUDE_X:
                    value = AmplitudeX;
                    break;
                case AMPLITUDE_Y:
                    value = AmplitudeY;
                    break;
                case FREQUENCY:
                    value = Frequency;
                    targetType = Lumos.GUI.UICustomization.EUiValueType.UI_HZ;
                    break;
                case PHASE:
                    value = Phase;
                    targetType = Lumos.GUI.UICustomization.EUiValueType.UI_RELATIVE_COMPARABLE;
                    break;
            }
            return FannedValueManager.getInstance().convertToContainerInstance(value, targetType);
        }

        /// <summary>
        /// Starting amplitudes are half the pan and tilt spans, e.g. pan bounds -270..270 give 270,
        /// so the circle can reach both bounds.
        /// </summary>
        protected override void SetInitialValuesFromUsingContext()
        {
            base.SetInitialValuesFromUsingContext();

            if (UsingPropertyContext.ValueType == typeof(Position) && UsingPropertyContext.HasFilterBounds)
            {
                var UpperBound = (Position)UsingPropertyContext.UpperBound;
                var LowerBound = (Position)UsingPropertyContext.LowerBound;

                setUsingTypeParameter(AMPLITUDE_X, (UpperBound.Pan - LowerBound.Pan) / 2);
                setUsingTypeParameter(AMPLITUDE_Y, (UpperBound.Tilt - LowerBound.Tilt) / 2);
            }
        }

        /// <summary>
        /// Only the amplitudes, frequency and phase are carried over, into a new instance with a
        /// new GUID.
        /// </summary>
        protected override AbstractEffect cloneAbstractEffect()
        {
            var clone = new CircleEffect(AmplitudeX, AmplitudeY, Frequency, Phase);
            return clone;
        }

        /**
		 * @return in ms pro Schwingung
		 */
        public override double PeriodicTime
        {
            // 1000 divided by the frequency, e.g. 0.1 Hz gives 10000 ms; a conversion exception
            // gives 0, while 0 Hz gives infinity.
            get
            {
                try
                {
                    return 1000 / FannedValueManager.ToDouble(Frequency, "Hz");
                }
                catch
                {
                    return 0;
                }
            }
        }
    }
}
