/*
 * Effect filter that replaces a property's value with a random value between Min and Max. It draws
 * a new value at the start of each Duration-long cycle and, when Fade is on, interpolates from the
 * previous value to the new one across the cycle. Setting Min or Max picks a type converter and
 * fader for their common type. All of this state is guarded by converterLocker, which doFilter
 * also holds. Parameters go to and from the GUI as fanned-value containers and are unwrapped on
 * the way in; Duration and TimeOffset are reduced to milliseconds on every doFilter call.
 */
using LumosLIB.Kernel;
using LumosLIB.Kernel.Log;
using org.symefen.lumos.Kernel.Log;
using org.symefen.lumos.Kernel.PropertyType;
using org.symefen.lumos.Kernel.PropertyType.Converter;
using org.symefen.lumos.Kernel.PropertyValue.Attachable;
using org.symefen.lumos.Kernel.PropertyValue.Fade;
using org.symefen.lumos.Kernel.Scene.Fanning;
using System;
using System.Collections.Generic;
using LumosLIB.Kernel.Scene.Fanning;
using System.Drawing;
using org.symefen.lumos.Kernel.DeviceProperties;
using org.symefen.lumos.Kernel.DeviceProperties.Base;
using org.symefen.lumos.Kernel;
using LumosLIB.Tools;

namespace org.symefen.lumos.Kernel.PropertyValue.Filter
{
    public class RandomValueFilter : AbstractEffectFilter
    {
        private const string MIN_VALUE = "Min";
        private const string MAX_VALUE = "Max";
        private static readonly ILumosLog log = LumosLogger.getInstance(typeof(RandomValueFilter));

        /// <summary>
        /// Raw bounds; a converter exists only while both are non-null and of the same runtime
        /// type.
        /// </summary>
        private object min = null;
        private object max = null;

        /// <summary>
        /// Time in ms at which the current cycle began.
        /// </summary>
        private long timeBackup = 0;
        private IPropertyTypeConverter converter = null;
        private IPropertyValueFader fader = null;
        /// <summary>
        /// Guards min, max, converter and fader so doFilter never sees a half-updated set.
        /// </summary>
        private readonly object converterLocker = new object();

        private RandomValueFilter(object min, object max, object duration, object timeOffset, bool fade)
        {
            Min = min;
            Max = max;
            Duration = duration;
            TimeOffset = timeOffset;
            Fade = fade;
        }

        /// <summary>
        /// Defaults: no bounds, a 2000 ms cycle, no offset, fading on.
        /// </summary>
        public RandomValueFilter() : this(null, null, 2000d, 0d, true)
        {
        }

        [UpdateParameter(true, false)]
        public object Min
        {
            get { return min; }
            set
            {
                lock (converterLocker)
                {
                    min = value;
                    // Runs under the lock so the converter and fader always match the current Min
                    // and Max.
                    checkConverter();
                }
            }
        }

        [UpdateParameter(true, false)]
        public object Max
        {
            get { return max; }
            set
            {
                lock (converterLocker)
                {
                    max = value;
                    checkConverter();
                }
            }
        }

        [UpdateParameter(true, false)]
        public object Duration { get; set; }

        [UpdateParameter(true, false)]
        public bool Fade { get; set; }

        [UpdateParameter(true, false)]
        public object TimeOffset { get; set; }

        public override string Name { get { return "Random Value"; } }

        protected override ILumosLog Log
        {
            get { return log; }
        }
        /// <summary>
        /// Position within the cycle at the previous call. Starting at long.MaxValue makes the
        /// first call begin a new cycle.
        /// </summary>
        long lastModulo = long.MaxValue;

        /// <summary>
        /// valueBackup is the value faded from, and valueNext is the value faded to.
        /// </summary>
        object valueBackup = null;
        object valueNext = null;

        protected override void SetInitialValuesFromUsingContext()
        {
            base.SetInitialValuesFromUsingContext();

            // Bounds come from the property when it has them, and colors default to black..white.
            // Other types start with Min and Max both equal to the current value, so the output
            // stays at that value until the bounds are edited.
            if (UsingPropertyContext.HasFilterBounds)
            {
                setUsingTypeParameter(MAX_VALUE, UsingPropertyContext.UpperBound);
                setUsingTypeParameter(MIN_VALUE, UsingPropertyContext.LowerBound);
            }
            else if (UsingPropertyContext.ValueType == typeof(Color))
            {
                setUsingTypeParameter(MAX_VALUE, Color.White);
                setUsingTypeParameter(MIN_VALUE, Color.Black);
            }
            else if (UsingPropertyContext.ValueType == typeof(LumosColor))
            {
                setUsingTypeParameter(MAX_VALUE, (LumosColor)Color.White);
                setUsingTypeParameter(MIN_VALUE, (LumosColor)Color.Black);
            }
            else
            {
                setUsingTypeParameter(MAX_VALUE, UsingPropertyContext.Value);
                setUsingTypeParameter(MIN_VALUE, UsingPropertyContext.Value);
            }
        }

        /// <summary>
        /// If Min is an int and Max a double, for example, the types differ and both converter and
        /// fader are cleared, so doFilter passes the input through.
        /// </summary>
        private void checkConverter()
        {
            if (Min != null && Max != null
                && Min.GetType() == Max.GetType())
            {
                Type valueType = Min.GetType();
                converter = ConverterManager.getInstance().getDefaultConverterInstance(valueType);
                fader = FaderFactory.CreateFader(valueType);
            }
            else
            {
                converter = null;
                fader = null;
            }
        }

        /// <summary>
        /// Only device properties whose current value type has a default converter can be filtered;
        /// everything else returns false.
        /// </summary>
        public override bool canFilter(AttachableParameterBag bag, IDevicePropertyBase prop)
        {
            bool retVal = false;

            if (prop is IDeviceProperty)
            {
                IPropertyType type = ((IDeviceProperty)prop).getTypeInstance();
                if (type != null
                    && type.Value != null)
                {
                    retVal = ConverterManager.getInstance().hasDefaultConverter(type.Value.GetType());
                }
            }

            return retVal;
        }

        protected override IPropertyValue doFilter(IPropertyValue input, long timeInMs, long delta)
        {
            IPropertyValue retVal = input;
            lock (converterLocker)
            {
                if (Min != null
                && Max != null
                && converter != null)
                {
                    // Both parameters are converted to milliseconds and clamped to
                    // 0..int.MaxValue; a Duration of 0 leaves the input unchanged.
                    int toffset = LumosTools.Limit(FannedValueManager.ToInt(TimeOffset, "ms"), 0, int.MaxValue);
                    timeInMs += toffset;

                    int duration = LumosTools.Limit(FannedValueManager.ToInt(Duration, "ms"), 0, int.MaxValue);
                    if (duration > 0)
                    {
                        // Example with duration 2000 and timeBackup 0: at 1500 ms modulo is 1500.
                        // At 2100 ms modulo is 100, smaller than the previous 1500, so a new cycle
                        // starts with timeBackup 2100. Because % keeps the sign of the dividend,
                        // time running backwards gives a negative modulo and also starts a new
                        // cycle.
                        long modulo = (timeInMs - timeBackup) % duration;
                        if (modulo < lastModulo)
                        {
                            timeBackup = timeInMs;
                            modulo = 0;
                            // The old target becomes the new start point. On the very first cycle
                            // there is none, so the unfiltered input value is used.
                            valueBackup = valueNext == null ? input.Value : valueNext;

                            valueNext = getRandomValue();
                        }

                        lastModulo = modulo;

                        if (valueNext != null)
                        {
                            // Neuen Wert errechnen
                            IPropertyValue filteredValue = input.baseClone();
                            if (fader != null && Fade)
                            {
                                // Fraction of the cycle elapsed; for example, 500 ms of 2000 gives
                                // 0.25.
                                double ratio = modulo / (double)duration;
                                filteredValue.Value = fader.fade(valueBackup, valueNext, ratio);
                            }
                            else
                            {
                                filteredValue.Value = valueNext;
                            }

                            retVal = filteredValue;
                        }
                    }
                }
            }
            return retVal;
        }

        /// <summary>
        /// Converts both bounds to double vectors and draws each component independently; with min
        /// 10 and max 30, a draw of 0.25 gives 15. The result takes its shape from the min vector's
        /// template and is converted back to the bounds' type.
        /// </summary>
        private object getRandomValue()
        {
            TypeConverterContext minValue = converter.convertToDoubleVector(Min);
            TypeConverterContext maxValue = converter.convertToDoubleVector(Max);

            double[] retVal = new double[minValue.Cardinality];

            for (int i = 0; i < retVal.Length; i++)
            {
                double min = minValue.Value[i];
                double max = maxValue.Value[i];

                retVal[i] = (max - min) * RNG.NextDouble() + min;
            }

            TypeConverterContext tmpCtx = TypeConverterContext.FromTemplate(minValue, retVal);

            return converter.convertFromDoubleVector(tmpCtx);
        }

        protected override AbstractFilter cloneAbstractFilter()
        {
            // Only the parameters are copied; the clone starts with fresh cycle state and draws a
            // new value on its first call.
            RandomValueFilter retVal = new RandomValueFilter(Min, Max, Duration, TimeOffset, Fade);

            return retVal;
        }

        protected override IEnumerable<AttachableParameter> ParametersInternal
        {
            get
            {
                // Min and Max are offered only when the current property value is known, because
                // their GUI type is derived from it.
                if (UsingPropertyContext != null
                    && UsingPropertyContext.Value != null)
                {
                    string[] minMax = new String[] { MIN_VALUE, MAX_VALUE };
                    foreach (string name in minMax)
                    {
                        AttachableParameter parameter = new AttachableParameter(name, null, getGuiParameterType(UsingPropertyContext.Value.GetType()), true);
                        if (UsingPropertyContext.HasFilterBounds)
                        {
                            parameter.LowerBound = UsingPropertyContext.LowerBound;
                            parameter.UpperBound = UsingPropertyContext.UpperBound;
                        }
                        yield return parameter;
                    }
                }

                // Duration and Time Offset are numeric fanned values in ms, limited to 0..100000
                // in the GUI.
                AttachableParameter durationParameter = new AttachableParameter("Duration", "ms", typeof(NumericFannedValue))
                {
                    LowerBound = 0d,
                    UpperBound = 100000d
                };
                ((ParameterBase)durationParameter).ValueType = Lumos.GUI.UICustomization.EUiValueType.TimeInMil;
                yield return durationParameter;

                AttachableParameter timeOffsetParameter = new AttachableParameter("Time Offset", "ms", typeof(NumericFannedValue))
                {
                    LowerBound = 0d,
                    UpperBound = 100000d
                };
                ((ParameterBase)timeOffsetParameter).ValueType = Lumos.GUI.UICustomization.EUiValueType.TimeInMil;
                yield return timeOffsetParameter;

                yield return new AttachableParameter("Fade", null, typeof(bool));
            }
        }

        protected override object getParameterInternal(string name)
        {
            object parameter = null;
            switch (name.ToLowerInvariant())
            {
                case "min":
                    // Min or Max is wrapped into a fanned-value container when the manager can do
                    // so; otherwise the raw value is returned.
                    if (FannedValueManager.getInstance().canConvertToContainerInstance(Min))
                        parameter = Min;
                    else
                        return Min;
                    break;
                case "max":
                    if (FannedValueManager.getInstance().canConvertToContainerInstance(Max))
                        parameter = Max;
                    else
                        return Max;
                    break;
                case "duration":
                    parameter = Duration;
                    break;
                case "time offset":
                    parameter = TimeOffset;
                    break;
                case "fade":
                    return Fade;
            }

            // Duration, Time Offset and wrappable Min or Max are returned as containers with the
            // normal UI value type.
            return FannedValueManager.getInstance().convertToContainerInstance(parameter, Lumos.GUI.UICustomization.EUiValueType.Normal);
        }

        protected override void setParameterOnLoad(string name, object value)
        {
            switch (name.ToLowerInvariant())
            {
                // Min and Max go through setParameterInternal so that containers loaded for them
                // are unwrapped.
                case "min":
                case "max":
                    setParameterInternal(name, value);
                    break;
                default:
                    base.setParameterOnLoad(name, value);
                    break;
            }
        }

        protected override bool setParameterInternal(string name, object value)
        {
            switch (name.ToLowerInvariant())
            {
                case "min":
                case "max":
                    {
                        // A fanned container is converted back to a value instance before it is
                        // stored; other values are stored as given. Either way the property setter
                        // runs, which refreshes the converter and fader.
                        bool fanned =
                            value is IFannedValueContainer
                            && FannedValueManager.getInstance().canConvertToValueInstance(value);

                        if (name.ToLowerInvariant() == "max")
                        {
                            if (fanned)
                                Max = FannedValueManager.getInstance().convertToValueInstance(value);
                            else
                                Max = value;
                        }
                        else
                        {
                            if (fanned)
                                Min = FannedValueManager.getInstance().convertToValueInstance(value);
                            else
                                Min = value;
                        }
                    }
                    return true;
                case "fade":
                    // A non-bool value is rejected with false and leaves Fade unchanged.
                    if(!(value is bool))
                        return false;
                    Fade = (bool)value;
                    return true;
                default:
                    // Duration and Time Offset are stored as fanned values. Values that cannot be
                    // converted, and any other name, fall through to the base class.
                    if (FannedValueManager.getInstance().canConvertToValueInstance(value))
                    {
                        IFannedValue fannedValue = FannedValueManager.getInstance().convertToValueInstance(value);
                        switch (name.ToLowerInvariant())
                        {
                            case "duration":
                                Duration = fannedValue;
                                return true;
                            case "time offset":
                                TimeOffset = fannedValue;
                                return true;
                        }
                    }
                    break;
            }

            return base.setParameterInternal(name, value);
        }
    }
}
