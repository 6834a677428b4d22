/*
 * Drives a device property's value toward a peak in a travelling wave across the devices of a
 * group, one device per Duration milliseconds, with an optional Break pause at the start of each
 * cycle. doFilter reads the parameters and picks a position helper from Direction. It turns the
 * helper's 0..1 level into an output, either by fading from the input value to PeakValue or, when
 * no fader exists for the peak's type, by switching to the peak above one half. The same helpers
 * render the animated preview icon over twelve columns. Parameters reach the filter by name
 * through the get/set parameter methods, which convert between fanned containers and stored
 * values.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using LumosLIB.Kernel;
using LumosLIB.Kernel.Log;
using LumosLIB.Kernel.Scene.Fanning;
using LumosLIB.Tools;
using org.symefen.lumos.Kernel.DeviceProperties;
using org.symefen.lumos.Kernel.DeviceProperties.Base;
using org.symefen.lumos.Kernel.PropertyValue.Attachable;
using org.symefen.lumos.Kernel.PropertyValue.Fade;
using org.symefen.lumos.Kernel.Scene.Fanning;

namespace org.symefen.lumos.Kernel.PropertyValue.Filter
{
    public class PWMFilter : AbstractEffectFilter
    {
        private const string PEAK = "Peak";
        private static readonly ILumosLog log = LumosLogger.getInstance(typeof(PWMFilter));

        /// <summary>
        /// Peak value; assigning it through PeakValue also rebuilds _fader for the new value's
        /// type.
        /// </summary>
        private object _peak;

        private bool refreshFlag = false;
        /// <summary>
        /// Enum choices from the using property, captured in SetInitialValuesFromUsingContext and
        /// offered as the Peak parameter's choices; stays empty for properties without enum values.
        /// </summary>
        private object[] enumObjects = new object[0];

        /// <summary>
        /// Type-specific fader for PeakValue; null when no peak is set or the factory offers none,
        /// in which case doFilter switches values instead of blending them.
        /// </summary>
        private IPropertyValueFader _fader = null;

        /// <summary>
        /// Lets cloneAbstractFilter and subclasses supply every parameter at once; the values go
        /// through the properties, so the peak's fader is built here too.
        /// </summary>
        protected PWMFilter(object peakValue, object duration, object breakTime, object fade, string playMode, string direction)
        {
            PeakValue = peakValue;
            Duration = duration;
            Break = breakTime;
            this.Fade = fade;
            PlayMode = playMode;
            Direction = direction;
        }

        /// <summary>
        /// Defaults: no peak (the filter passes input through until one is set), 250 ms per device,
        /// no break, fading on, Normal play mode, center-outward direction.
        /// </summary>
        public PWMFilter() : this(null, 250.0, 0.0, true, "Normal", "<>") {}

        [UpdateParameter()]
        public object PeakValue
        {
            get
            {
                return _peak;
            }
            set
            {
                _peak = value;
                // The fader depends on the runtime type of the peak, so it is recreated on every
                // assignment, and clearing the peak clears the fader.
                _fader = _peak != null
                    ? FaderFactory.CreateFader(_peak.GetType())
                    : null;
            }
        }

        [UpdateParameter()]
        public object Duration { get; set; }

        [UpdateParameter()]
        public object Fade { get; set; }

        [UpdateParameter()]
        public object Break { get; set; }

        [UpdateParameter()]
        public string PlayMode { get; set; }

        [UpdateParameter()]
        public string Direction { get; set; }

        public override string Name
        {
            get { return "PWM"; }
        }

        protected override ILumosLog Log => log;

        /// <summary>
        /// Seeds Peak from the property: the last enum value when enums exist (or the current value
        /// if the enum list is empty), else the filter upper bound, else the current value.
        /// </summary>
        protected override void SetInitialValuesFromUsingContext()
        {
            base.SetInitialValuesFromUsingContext();

            if(UsingPropertyContext.HasEnumValues)
            {
                enumObjects = LumosTools.NullToEmpty(UsingPropertyContext.EnumValues).ToArray();
                if(enumObjects.Length != 0)
                    setUsingTypeParameter(PEAK, enumObjects[enumObjects.Length - 1]);
                else
                    setUsingTypeParameter(PEAK, UsingPropertyContext.Value);
                return;
            }
            else if (UsingPropertyContext.HasFilterBounds)
            {
                setUsingTypeParameter(PEAK, UsingPropertyContext.UpperBound);
            }
            else
            {
                setUsingTypeParameter(PEAK, UsingPropertyContext.Value);
            }
        }

        public override bool Mergeable
        {
            get
            {
                return true;
            }
        }

        /// <summary>
        /// Accepts only IDeviceProperty targets. Without a bag or a Peak entry, any such property
        /// qualifies. Otherwise the peak's type, or for a fanned container the type of its fanned
        /// values, must equal the type of the property's current value.
        /// </summary>
        public override bool canFilter(AttachableParameterBag bag, IDevicePropertyBase prop)
        {
            if(!(prop is IDeviceProperty))
                return false;
            else if(bag == null || !bag.Parameters.Contains(PEAK))
                return true;
            else
            {
                var value = bag.GetParameter(PEAK);
                var type = value.GetType();
                var valueType = ((IDeviceProperty)prop).getValueInstance().Value.GetType();

                if(value is IFannedValueContainer)
                    type = ((IFannedValueContainer)value).FanningValuesType;

                return type.Equals(valueType);
            }
        }

        /// <summary>
        /// Ignores delta; the device count for the wave comes from the using context.
        /// </summary>
        protected override IPropertyValue doFilter(IPropertyValue input, long timeInMs, long delta)
        {
            return doFilter(input, timeInMs, UsingContext.CalcDeviceCount);
        }

        private IPropertyValue doFilter(IPropertyValue input, long timeInMs, int _deviceCount = 1)
        {
            // A missing peak or a negative Index leaves the value untouched.
            if(PeakValue == null || Index < 0)
                return input;

            // A peak whose type no longer matches the input is dropped, which also clears _fader;
            // later calls pass through until Peak is set again.
            if(PeakValue.GetType() != input.Value.GetType())
            {
                PeakValue = null;
                return input;
            }

            // Duration and Break are fanned values read in milliseconds and clamped to be
            // non-negative.
            int duration = LumosTools.Limit(FannedValueManager.ToInt(Duration, "ms"), 0, int.MaxValue);
            bool fade = Convert.ToBoolean(Fade);

            // A zero duration returns before the helpers, which divide by it.
            if(duration <= 0)
                return input;

            int breaktime = LumosTools.Limit(FannedValueManager.ToInt(Break, "ms"), 0, int.MaxValue);

            double? value = null;
            // '<' mirrors the index so the wave starts at the last device; '<>' and '><' use the
            // center helper, outward and inward. Any other string, including '>', starts at the
            // first device.
            switch(Direction)
            {
                default:
                    value = doFilterFirstOrLast(Index, timeInMs, duration, fade, breaktime, _deviceCount, PlayMode);
                    break;
                case "<":
                    value = doFilterFirstOrLast(_deviceCount - 1 - Index, timeInMs, duration, fade, breaktime, _deviceCount, PlayMode);
                    break;
                case "<>":
                    value = doFilterCenter(Index, timeInMs, duration, fade, breaktime, _deviceCount, PlayMode, false);
                    break;
                case "><":
                    value = doFilterCenter(Index, timeInMs, duration, fade, breaktime, _deviceCount, PlayMode, true);
                    break;
            }

            if(value == null)
                return input;

            // With a fader, the input is blended toward the peak by the level clamped to 0..1, so
            // a level of 0.4 moves 40 % of the way. Without one, levels above 0.5 output the peak
            // and all others return the input.
            if(_fader != null)
            {
                // Changes go to a baseClone of the input rather than to input.Value itself.
                var output = input.baseClone();
                output.Value = _fader.fade(output.Value, PeakValue, LumosTools.Limit((double)value, 0, 1));
                return output;
            }
            else if(value > .5)
            {
                var output = input.baseClone();
                output.Value = PeakValue;
                return output;
            }

            return input;
        }

        /// <summary>
        /// Level for one device when the wave starts at one end. The count is raised by one, so
        /// each cycle holds one step past the last device, during which every device is at 1. The
        /// cycle is break + duration × count, doubled for Bounce. Times up to the break give 0.
        /// After that, value = elapsed / duration (rounded up when not fading), and the level is
        /// value − index clamped to 0..1. Example: 4 devices, 250 ms, no break, Normal: the cycle
        /// is 1250 ms; at 600 ms value is 2.4, so devices 0 and 1 give 1, device 2 gives 0.4 and
        /// device 3 gives 0.
        /// </summary>
        private static double? doFilterFirstOrLast(int index, long timeInMs, int duration, bool fade, int breaktime,
            int deviceCount, string playMode)
        {
            deviceCount += 1;

            var ascending = true;
            var bounce = false;
            switch(playMode)
            {
                case "Reverse":
                    ascending = false;
                    break;
                case "Bounce":
                    bounce = true;
                    break;
            }

            int cycle1 = (breaktime + duration * deviceCount * (bounce ? 2 : 1));
            timeInMs %= cycle1;

            if(timeInMs <= breaktime)
                return 0;

            double value = ((timeInMs - breaktime) % (cycle1 - breaktime)) / (double)duration;
            if(!fade)
            {
                value = Math.Ceiling(value);
            }
            // Past the forward run, the value is shifted back into 0..count and treated as
            // descending.
            if(value >= deviceCount)
            {
                ascending = false;
                value -= deviceCount;
            }
            // Reverse and the return half of Bounce mirror the value. Example: Bounce, 4 devices,
            // 250 ms, at 1500 ms: value 6 drops to 1 and mirrors to 3, leaving devices 0–2 at 1
            // and device 3 at 0.
            if(!ascending)
            {
                value = (deviceCount - 1) - value;
            }

            double output = LumosTools.Limit(value - index, 0, 1);

            return output;
        }

        /// <summary>
        /// Level for one device when the wave runs between the center and both ends. halfCount is
        /// the number of steps needed to cover half the group: 4 devices give 2, 5 give 3. The
        /// cycle, break, rounding, Bounce and Reverse work as in doFilterFirstOrLast, but over
        /// halfCount steps instead of the device count.
        /// </summary>
        private double? doFilterCenter(int index, long timeInMs, int duration, bool fade, int breaktime, int deviceCount, string playMode, bool inverse=false)
        {
            double halfCount = deviceCount;
            // The flag is set when deviceCount is even; halfCount then stays deviceCount / 2, and
            // the flag also picks the index offsets below.
            var odd = (deviceCount % 2 == 0);

            if(!odd)
                halfCount++;
            halfCount /= 2;
            
            bool ascending = true;
            bool bounce = false;
            switch(playMode)
            {
                case "Reverse":
                    ascending = false;
                    break;
                case "Bounce":
                    bounce = true;
                    break;
            }

            var cycle = (breaktime + duration * halfCount * (bounce ? 2 : 1));
            var check = timeInMs % cycle;
            if(check <= breaktime && timeInMs != cycle)
                return 0;

            // A time exactly equal to one cycle is taken whole instead of wrapping to 0, so with
            // no break the value ends at halfCount and the group is fully lit.
            var offsetTime = (timeInMs != cycle ? ((check - breaktime) % (cycle - breaktime)) : (timeInMs));
            double value = offsetTime / (double)duration;

            if(!fade)
                value = Math.Ceiling(value);
            if(value >= halfCount)
            {
                ascending = false;
                value -= halfCount;
            }
            if(!ascending)
            {
                value = halfCount - value;
            }

            double output = 0;
            // Outward: the center devices start first. With 4 devices and value 1.5, indices 1 and
            // 2 give 1 and indices 0 and 3 give 0.5. With 5 devices, index 2 leads and each step
            // outward trails by one.
            if(!inverse)
            {
                if (index >= (halfCount - (odd ? 0 : 1)))
                    output = LumosTools.Limit(
                        (halfCount - (odd ? 0 : 1)) + value - index,
                        0, 1);
                else
                    output = LumosTools.Limit(
                        (halfCount + 1) + value - ((halfCount + (halfCount - index))),
                        0, 1);
            }
            else
            {
                // Inward: the outer devices start first. With 4 devices, indices 0 and 3 follow
                // value directly and indices 1 and 2 trail by one step.
                if (index <= (halfCount - 1))
                    output = LumosTools.Limit(
                        value - index,
                        0, 1);
                else
                    output = LumosTools.Limit(
                        (value) - (halfCount + (halfCount - index - (odd ? 1 : 2))),
                        0, 1);
            }

            return output;
        }

        private void refreshRandomPositions(Dictionary<int, int> map)
        {
            lock(map)
            {
                int prefix = LumosTools.TryGetWithDefault(map, 0, -1);
                var random = generateRandomPositions(UsingContext.CalcDeviceCount);

                if(prefix != -1)
                {
                    random.Remove(prefix);
                    map[0] = prefix;
                    for(int i = 0; i < random.Count; i++)
                    {
                        map[i + 1] = random[i];
                    }
                }
                else
                {
                    for(int i = 0; i < random.Count; i++)
                    {
                        map[i] = random[i];
                    }
                }
            }
        }

        private IList<int> generateRandomPositions(int count)
        {
            var list = new List<int>();
            var units = Enumerable.Range(0, count).ToList();

            while(units.Count > 1)
            {
                int randIndex = RNG.Next(units.Count);
                int i = units[randIndex];
                list.Add(i);
                units.RemoveAt(randIndex);
            }

            list.AddRange(units);

            return list;
        }

        /// <summary>
        /// Copies through the protected constructor, so the clone receives the same parameter
        /// objects and builds its own fader.
        /// </summary>
        protected override AbstractFilter cloneAbstractFilter()
        {
            var filter =
                new PWMFilter(PeakValue, Duration, Break, Fade, PlayMode, Direction);
            return filter;
        }

        /// <summary>
        /// Peak is listed only when the using property has a value. Its GUI type derives from that
        /// value's type, its choices are enumObjects and its bounds follow the property's filter
        /// bounds. Duration and Break are numeric fanned values from 0 to 100 000 ms.
        /// </summary>
        protected override IEnumerable<AttachableParameter> ParametersInternal
        {
            get
            {
                if(UsingPropertyContext != null && UsingPropertyContext.Value != null)
                {
                    Type peakType = null;

                    if(UsingPropertyContext.Value != null)
                    {
                        peakType = getGuiParameterType(UsingPropertyContext.Value.GetType());
                    }

                    var peakParam = new AttachableParameter(PEAK, null, peakType, enumObjects, true);
                    if(UsingPropertyContext.HasFilterBounds)
                    {
                        peakParam.LowerBound = UsingPropertyContext.LowerBound;
                        peakParam.UpperBound = UsingPropertyContext.UpperBound;
                    }
                    yield return peakParam;
                }

                AttachableParameter param;

                param = new AttachableParameter("Duration", "ms", typeof(NumericFannedValue))
                {
                    LowerBound = 0.0,
                    UpperBound = 100_000.0
                };
                ((ParameterBase)param).ValueType = Lumos.GUI.UICustomization.EUiValueType.Factor;
                param.UpperBoundObject.OnlyFader = true;
                yield return param;

                param = new AttachableParameter("Break", "ms", typeof(NumericFannedValue))
                {
                    LowerBound = 0.0,
                    UpperBound = 100_000.0
                };
                ((ParameterBase)param).ValueType = Lumos.GUI.UICustomization.EUiValueType.Factor;
                param.UpperBoundObject.OnlyFader = true;
                yield return param;

                param = new AttachableParameter("Fade", null, typeof(bool));
                yield return param;

                // These choice strings are the ones doFilter and the helpers compare against.
                param = new AttachableParameter("Play Mode", null, typeof(string), "Normal", "Bounce", "Reverse");
                yield return param;

                param = new AttachableParameter("Direction", null, typeof(string), ">", "<", "<>", "><");
                yield return param;
            }
        }

        /// <summary>
        /// Names match case-insensitively. Peak is returned as-is when the fanning manager cannot
        /// wrap it. Duration and Break pass through convertToContainerInstance. Fade, Play Mode and
        /// Direction return the stored values. An unknown name converts null.
        /// </summary>
        protected override object getParameterInternal(string name)
        {
            object value = null;
            switch(name.ToLowerInvariant())
            {
                case "peak":
                    if(FannedValueManager.getInstance().canConvertToContainerInstance(PeakValue))
                    {
                        value = PeakValue;
                        break;
                    }
                    return PeakValue;
                case "duration":
                    value = Duration;
                    break;
                case "fade":
                    return Fade;
                case "break":
                    value = Break;
                    break;
                case "play mode":
                    return PlayMode;
                case "direction":
                    return Direction;
                default:
                    break;
            }

            return
                FannedValueManager.getInstance().convertToContainerInstance(value, Lumos.GUI.UICustomization.EUiValueType.Value);
        }

        /// <summary>
        /// On load, Peak goes through setParameterInternal so that a stored fanned container is
        /// turned back into a plain peak value; other names use the base loading.
        /// </summary>
        protected override void setParameterOnLoad(string name, object value)
        {
            switch(name.ToLowerInvariant())
            {
                case "peak":
                    setParameterInternal(name, value);
                    break;
                default:
                    base.setParameterOnLoad(name, value);
                    break;
            }
        }

        /// <summary>
        /// Peak unwraps a convertible fanned container and otherwise keeps the raw value. Play Mode
        /// and Direction are cast to string, so a non-null, non-string value throws
        /// InvalidCastException.
        /// </summary>
        protected override bool setParameterInternal(string name, object value)
        {
            switch(name.ToLowerInvariant())
            {
                case "peak":
                    if(value is IFannedValueContainer && FannedValueManager.getInstance().canConvertToValueInstance(value))
                        PeakValue = FannedValueManager.getInstance().convertToValueInstance(value);
                    else
                        PeakValue = value;
                    return true;
                case "play mode":
                    PlayMode = (string)value;
                    return true;
                case "direction":
                    Direction = (string)value;
                    return true;
                default:
                    // Duration, Break and Fade are stored only when the value converts to a value
                    // instance; otherwise the name falls through to the base.
                    if(FannedValueManager.getInstance().canConvertToValueInstance(value))
                    {
                        var fanning = FannedValueManager.getInstance().convertToValueInstance(value);
                        switch(name.ToLowerInvariant())
                        {
                            case "duration":
                                Duration = fanning;
                                return true;
                            case "fade":
                                // A static fanned Fade uses its first element. Fade takes whatever
                                // TryConvertToBool leaves in result, and the return value reports
                                // whether that conversion succeeded.
                                if(value is StaticFannedValue)
                                {
                                    value = (value as StaticFannedValue).ToObjectArray()[0];
                                }

                                var result = false;
                                var returnValue = LumosTools.TryConvertToBool(value, out result);
                                Fade = result;
                                return returnValue;
                            case "break":
                                Break = fanning;
                                return true;
                        }
                    }
                    break;
            }

            return base.setParameterInternal(name, value);
        }

        public override bool SupportsAnimation { get { return true; } }

        /// <summary>
        /// Preview: draws a twelve-device wave at timeInMs, with '&lt;' mirrored as 11 − i, and
        /// each column's grey level equals its 0..1 level times 255.
        /// </summary>
        protected override Bitmap getPicture(int iconSize, long timeInMs)
        {
            int tempDuration = LumosTools.Limit(FannedValueManager.ToInt(Duration, "ms"), 0, int.MaxValue);
            bool fade = Convert.ToBoolean(Fade);

            Bitmap bitmap = new Bitmap(iconSize, iconSize);

            // Returned before Clear, so a zero duration yields the bitmap in its initial state.
            if(tempDuration == 0)
                return bitmap;

            int pause = LumosTools.Limit(FannedValueManager.ToInt(Break, "ms"), 0, int.MaxValue);

            using(Graphics gfx = Graphics.FromImage(bitmap))
            {
                gfx.Clear(Color.Black);
                for(byte i = 0; i <= 12; i++)
                {
                    double? value = null;
                    switch(Direction)
                    {
                        default:
                            value = doFilterFirstOrLast(i, timeInMs, tempDuration, fade, pause, 12, PlayMode);
                            break;
                        case "<":
                            value = doFilterFirstOrLast(11 - i, timeInMs, tempDuration, fade, pause, 12, PlayMode);
                            break;
                        case "<>":
                            value = doFilterCenter(i, timeInMs, tempDuration, fade, pause, 12, PlayMode, false);
                            break;
                        case "><":
                            value = doFilterCenter(i, timeInMs, tempDuration, fade, pause, 12, PlayMode, true);
                            break;
                    }

                    // Example: a level of 0.4 gives grey 102 in each colour channel.
                    using(var brush = new SolidBrush(Color.FromArgb(255, (int)(value.Value * 255), (int)(value.Value * 255), (int)(value.Value * 255))))
                        gfx.FillRectangle(brush,
                            i * iconSize / (float)12, 0,
                            iconSize / (float)12, iconSize);
                }
            }

            return bitmap;
        }
    }
}
