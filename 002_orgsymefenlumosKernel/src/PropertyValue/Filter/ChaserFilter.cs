/*
 * Drives a chase effect across a group of devices: each filter instance knows its own Index in the
 * group, asks ChaseLogic for an intensity between 0 and 1 (or null for off) at the current time,
 * and moves the input value toward PeakValue. Normal, Reverse and Bounce are pure functions of
 * index and time. Random mode shares a position map and a break flag through UsingContext; the
 * instance at index 0 builds and reshuffles them, and every instance reads its own slot.
 * Parameters go to the GUI as fanned containers and are stored back as plain values, so
 * getParameterInternal and setParameterInternal must stay symmetric.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Drawing;
using System.Drawing.Drawing2D;

using LumosLIB.Kernel.Log;
using LumosLIB.Kernel.Scene.Fanning;
using LumosLIB.Tools;
using org.symefen.lumos.Kernel.PropertyType;
using org.symefen.lumos.Kernel.PropertyValue.Attachable;
using org.symefen.lumos.Kernel.Scene.Fanning;
using Lumos.GUI.UICustomization;

namespace org.symefen.lumos.Kernel.PropertyValue.Filter
{
    public class ChaserFilter : AbstractEffectFilter
    {
        private static readonly ILumosLog log = LumosLogger.getInstance(typeof(ChaserFilter));
        /// <summary>
        /// Backing field for PeakValue; write it only through the property so _fader stays matched
        /// to its type.
        /// </summary>
        private object _peak;
        /// <summary>
        /// Per-instance flag for Random mode, set once this instance's chase step has returned null
        /// (off); index 0 clears it after reshuffling.
        /// </summary>
        private bool refreshFlag = false;
        private const string PEAK = "Peak";

        /// <summary>
        /// Choices offered for the Peak parameter; stays empty unless the context has enum values
        /// or a LumosBoolean value, and is not copied into clones.
        /// </summary>
        private object[] enumObjects = new object[0];
        /// <summary>
        /// Null when there is no peak or the factory gives no fader for its type; doFilter then
        /// switches between input and PeakValue instead of fading.
        /// </summary>
        private Fade.IPropertyValueFader _fader = null;

        /// <summary>
        /// Assigns through the property setters, so a clone gets a fresh fader built from the
        /// copied peak.
        /// </summary>
        private ChaserFilter(object peakValue, object duration, object breakTime, object fadetime, string playMode, object size)
        {
            PeakValue = peakValue;
            Duration = duration;
            Break = breakTime;
            Fadetime = fadetime;
            PlayMode = playMode;
            Size = size;
        }

        /// <summary>
        /// Defaults: no peak, so input passes through until one is set; 250 ms per step, no break,
        /// no fade, Normal mode, one device lit at a time.
        /// </summary>
        public ChaserFilter() : this(null, 250.0, 0.0, 0.0, "Normal", 1.0) { }

        [UpdateParameter(true)]
        public object PeakValue
        {
            get { return _peak; }
            // The fader is chosen by the peak's runtime type, so assigning a peak of another type
            // rebuilds it and assigning null removes it.
            set { _peak = value; _fader = (_peak != null) ? Fade.FaderFactory.CreateFader(_peak.GetType()) : null; }
        }
        [UpdateParameter(true)]
        public object Duration { get; set; }
        [UpdateParameter(true)]
        public object Fadetime { get; set; }
        [UpdateParameter(true)]
        public object Break { get; set; }
        [UpdateParameter(true)]
        public string PlayMode { get; set; }
        [UpdateParameter(true)]
        public object Size { get; set; }

        public override String Name { get { return "Chaser"; } }

        override protected ILumosLog Log { get { return log; } }

        override protected void SetParameterBoundariesFromUsingContext()
        {
            base.SetParameterBoundariesFromUsingContext();
            if (UsingPropertyContext.HasEnumValues)
            {
                // Enumerated properties offer their listed values as peak choices.
                enumObjects = UsingPropertyContext.EnumValues.NullToEmpty().ToArray();
            }
            else
            {
                // Boolean properties without an enum list get a true and a false choice that keep
                // the property's display texts.
                LumosBoolean lumosBoolean = UsingPropertyContext.Value as LumosBoolean;
                if (lumosBoolean != null)
                {
                    enumObjects = new object[] {
                        new LumosBoolean(true, lumosBoolean.TrueText, lumosBoolean.FalseText),
                        new LumosBoolean(false, lumosBoolean.TrueText, lumosBoolean.FalseText)
                    };
                }
            }
        }

        override protected void SetInitialValuesFromUsingContext()
        {
            base.SetInitialValuesFromUsingContext();
            // Try to set a reasonable default value
            if (UsingPropertyContext.HasEnumValues)
            {
                // Picks the last enum choice if SetParameterBoundariesFromUsingContext has already
                // filled enumObjects, and falls back to the current value when the array is still
                // empty.
                if (enumObjects.Length != 0)
                    setUsingTypeParameter(PEAK, enumObjects[enumObjects.Length - 1]);
                else
                    setUsingTypeParameter(PEAK, UsingPropertyContext.Value);
            }
            else if (UsingPropertyContext.HasFilterBounds)
            {
                // With bounds but no enum, the chase peaks at the property's upper bound.
                setUsingTypeParameter(PEAK, UsingPropertyContext.UpperBound);
            }
            else
            {
                setUsingTypeParameter(PEAK, UsingPropertyContext.Value);
            }
        }

        public override Boolean Mergeable { get { return true; } }

        public override bool canFilter(AttachableParameterBag bag, Kernel.DeviceProperties.Base.IDevicePropertyBase prop)
        {
            // Only device properties qualify; other property kinds are rejected before the bag is
            // looked at.
            if (!(prop is Kernel.DeviceProperties.IDeviceProperty)) return false;

            // With no peak chosen yet any device property is accepted.
            if (bag == null || !bag.Parameters.Contains(PEAK)) return true;

            var p = bag.GetParameter(PEAK);

            Type valueType = p.GetType();
            // Compared by exact runtime type, so a peak of a derived or related type is rejected.
            Type propPar = ((Kernel.DeviceProperties.IDeviceProperty)prop).getValueInstance().Value.GetType();

            // A fanned peak is judged by the type of the values it holds rather than by the
            // container type.
            if (p is IFannedValueContainer)
                valueType = ((IFannedValueContainer)p).FanningValuesType;

            return valueType == propPar;
        }

        override protected void DeltaReset()
        {
            base.DeltaReset();
            // Drops the shared Random-mode map so the instance at index 0 builds a new one on its
            // next frame.
            UsingContext?.SetSharedValue<object>("Map", null);
        }

        override protected Kernel.PropertyValue.IPropertyValue doFilter(Kernel.PropertyValue.IPropertyValue input, long timeInMs, long delta)
        {
            // Create and return output value.
            if (PeakValue == null || Index < 0)
                return input;

            if (PeakValue.GetType() != input.Value.GetType())
            {
                // A peak whose type no longer matches the input is cleared, so every later frame
                // passes input through until a new peak is set.
                PeakValue = null;
            }
            else
            {
                int durationInMs = FannedValueManager.ToInt(Duration, "ms");
                int fadetimeInMs = FannedValueManager.ToInt(Fadetime, "ms");

                // With both duration and fade at zero there is no timing to chase on, and the
                // input is returned as is.
                if (durationInMs > 0 || fadetimeInMs > 0)
                {
                    int deviceCount = UsingContext.CalcDeviceCount;
                    // Size is bounded by 1 and the number of devices in the group, so a step never
                    // lights more devices than exist.
                    int length = LumosTools.Limit(FannedValueManager.ToInt(Size, ""), 1, deviceCount);

                    double? intensity = null;
                    int breaktime = FannedValueManager.ToInt(Break, "ms");
                    switch (PlayMode)
                    {
                        case "Normal":
                            intensity = ChaseLogic.DoCalculateNormal(Index, length, timeInMs, durationInMs, fadetimeInMs, breaktime, deviceCount);
                            break;
                        case "Reverse":
                            // Reverse mirrors the index; with 4 devices, index 0 takes position 3
                            // and runs last in each cycle.
                            intensity = ChaseLogic.DoCalculateNormal(deviceCount - 1 - Index, length, timeInMs, durationInMs, fadetimeInMs, breaktime, deviceCount);
                            break;
                        case "Bounce":
                            intensity = ChaseLogic.DoCalculateBounce(Index, length, timeInMs, durationInMs, fadetimeInMs, breaktime, deviceCount);
                            break;
                        case "Random":
                            intensity = doFilterRandom(length, timeInMs, durationInMs, fadetimeInMs, breaktime);
                            break;
                    }
                    // A null intensity means this device is off at this moment and keeps its input
                    // value.
                    if (intensity != null)
                    {
                        if (_fader != null)
                        {
                            var result = input.baseClone();
                            // Clamped before fading, so the fader never gets a weight outside
                            // 0..1.
                            result.Value = _fader.fade(result.Value, PeakValue, LumosTools.Limit(intensity.Value, 0.0, 1.0));
                            return result;
                        }
                        // no fader -> boolean output
                        else if (intensity > 0.5)
                        {
                            // Without a fader the output is binary: PeakValue above half
                            // intensity, otherwise the unchanged input.
                            var result = input.baseClone();
                            result.Value = PeakValue;
                            return result;
                        }
                    }
                }
            }

            return input;
        }

        /*
         * Filter for the Random play mode.
         */
        private double? doFilterRandom(int length, long timeInMs, int duration, int fadetime, int breaktime)
        {
            // The unreduced time is kept because DoCalculateNormal does its own modulo and uses it
            // to detect a restarted cycle.
            long originalTimeInMs = timeInMs;

            // Same cycle length as durationSum in DoCalculateNormal, so the break window here
            // lines up with the one it computes.
            int loopTimeInMs = (duration + fadetime) * UsingContext.CalcDeviceCount;
            if (breaktime > 0) loopTimeInMs += fadetime;
            timeInMs = timeInMs % (loopTimeInMs + breaktime);

            Dictionary<int, int> map;
            // The map, from device index to chase position, is shared by all instances in the
            // context and may not exist yet.
            if (!UsingContext.GetSharedValue("Map", out map))
            {
                map = null;
            }

            bool refreshMap = false;

            // Inside this method only the instance at index 0 creates, clears or reshuffles the
            // map; others just read it.
            if (Index == 0)
            {
                bool isBreak;
                if (!UsingContext.GetSharedValue("Break", out isBreak))
                    isBreak = true;

                if (map == null)
                {
                    map = new Dictionary<int, int>();
                    UsingContext.SetSharedValue("Map", map);
                }

                // Only the first effect refreshes the position map
                if (map.Count != UsingContext.CalcDeviceCount && !isBreak)
                {
                    map.Clear();
                    refreshMap = true;
                }

                if (timeInMs < breaktime && !isBreak)
                {   // Break after Chase run
                    // During the break every position is set to -1, so every instance, including
                    // index 0, returns null until the next chase starts.
                    lock (map)
                    {
                        int mapSize = map.Count;
                        for (int i = 0; i < mapSize; ++i)
                            map[i] = -1;
                    }

                    UsingContext.SetSharedValue<bool>("Break", true);
                    refreshMap = false; // new context will take care of that
                }
                else if (timeInMs > breaktime & isBreak)
                {
                    // Start new Chase
                    refreshMap = true;
                    UsingContext.SetSharedValue<bool>("Break", false);
                }

                if (refreshMap)
                {
                    refreshRandomPositions(map);
                }
            }
            

            int effectPosition = -1;
            if (map != null)
            {
                // Locked because index 0 may be rewriting the map while other instances read from
                // it.
                lock (map)
                {
                    // Devices without a map entry get -1 and produce no intensity.
                    effectPosition = LumosTools.TryGetWithDefault(map, Index, -1);
                }
            }
            if (effectPosition != -1)
            {
                // The mapped position stands in for the index, so devices light in shuffled order
                // while the timing stays that of Normal mode.
                var result = ChaseLogic.DoCalculateNormal(effectPosition, length, originalTimeInMs, duration, fadetime, breaktime, UsingContext.CalcDeviceCount);
                if (!result.HasValue)
                    refreshFlag = true;
                // Once index 0 has been off and comes back to full intensity, the order is
                // reshuffled; refreshRandomPositions keeps index 0's own slot, so the lit device
                // does not jump.
                if (Index == 0 && result == 1.0 && refreshFlag)
                {
                    refreshRandomPositions(map);
                    refreshFlag = false;
                }

                return result;
            }

            return null;
        }

        private void refreshRandomPositions(Dictionary<int, int> map)
        {
            lock (map)
            {
                // A stored slot for index 0 is kept so that device keeps its current place; -1, as
                // written during a break, leads to a full reshuffle.
                int firstEffectPosition = LumosTools.TryGetWithDefault(map, 0, -1);

                IList<int> positions = generateRandomPositions(UsingContext.CalcDeviceCount);
                if (firstEffectPosition != -1)
                {
                    // Removes the kept position by value, so indices 1..n-1 share the remaining
                    // positions and no position is used twice.
                    positions.Remove(firstEffectPosition);

                    map[0] = firstEffectPosition;
                    for (var i = 0; i < positions.Count; ++i)
                    {
                        map[i + 1] = positions[i];
                    }
                }
                else
                {
                    for (var i = 0; i < positions.Count; ++i)
                    {
                        map[i] = positions[i];
                    }
                }
            }
        }

        /*
         * Generates a random ordering of numbers from [0, count-1].
         */
        private IList<int> generateRandomPositions(int count)
        {
            List<int> result = new List<int>();
            List<int> indices = Enumerable.Range(0, count).ToList();
            while (indices.Count > 1)
            {
                int index = RNG.Next(indices.Count);
                int number = indices[index];
                result.Add(number);
                indices.RemoveAt(index);
            }
            // The last remaining number is appended without a draw.
            result.AddRange(indices);
            return result;
        }

        override protected AbstractFilter cloneAbstractFilter()
        {
            // enumObjects and refreshFlag are not passed on; the clone starts with an empty choice
            // list and a cleared flag.
            ChaserFilter @clone = new ChaserFilter(PeakValue, Duration, Break, Fadetime, PlayMode, Size);
            return @clone;
        }

        override protected IEnumerable<Kernel.PropertyValue.Attachable.AttachableParameter> ParametersInternal
        {
            get
            {
                // The Peak parameter is offered only when the context has a current value, because
                // its GUI type is derived from that value.
                if (UsingPropertyContext != null && UsingPropertyContext.Value != null)
                {
                    Type peakParameterType = null;
                    if (UsingPropertyContext.Value != null)
                    {
                        peakParameterType = getGuiParameterType(UsingPropertyContext.Value.GetType());
                    }
                    var peak = new Kernel.PropertyValue.Attachable.AttachableParameter(PEAK, null,
                        peakParameterType, enumObjects, true);
                    if (UsingPropertyContext.HasFilterBounds)
                    {
                        peak.LowerBound = UsingPropertyContext.LowerBound;
                        peak.UpperBound = UsingPropertyContext.UpperBound;
                    }

                    yield return peak;
                }

                // Duration, Fade and Break share a time range of 0 to 100000 ms.
                var duration = new Kernel.PropertyValue.Attachable.AttachableParameter("Duration", "ms", typeof(NumericFannedValue))
                                   {
                                       LowerBound = 0.0,
                                       UpperBound = 100000.0,
                                       ValueType = EUiValueType.TIME
                                   };

                duration.UpperBoundObject.OnlyFader = true;

                yield return duration;


                var fade = new Kernel.PropertyValue.Attachable.AttachableParameter("Fade", "ms", typeof(NumericFannedValue))
                               {
                                   LowerBound = 0.0,
                                   UpperBound = 100000.0,
                                   ValueType = EUiValueType.TIME
                               };

                fade.UpperBoundObject.OnlyFader = true;
                yield return fade;
                


                var breakPar = new Kernel.PropertyValue.Attachable.AttachableParameter("Break", "ms", typeof(NumericFannedValue))
                                 {
                                     LowerBound = 0.0,
                                     UpperBound = 100000.0,
                                     ValueType = EUiValueType.TIME
                                 };

                breakPar.UpperBoundObject.OnlyFader = true;
            
                yield return breakPar;


                yield return new Kernel.PropertyValue.Attachable.AttachableParameter("Size", null, typeof(NumericFannedValue))
                    { LowerBound = 1.0, UpperBound = 1000.0 };

                // These strings must match the cases in doFilter and getPicture; any other value
                // lights no device in doFilter.
                yield return new Kernel.PropertyValue.Attachable.AttachableParameter("Play Mode", null, typeof(string), "Normal", "Bounce", "Reverse", "Random");
            }
        }

        override protected object getParameterInternal(String name)
        {
            object result = null;
            switch (name.ToLowerInvariant())
            {
                // A peak that can become a container is returned wrapped like the numeric
                // parameters; otherwise it is returned raw.
                case "peak": if (FannedValueManager.getInstance().canConvertToContainerInstance(PeakValue)) { result = PeakValue; break; }
                    return PeakValue;
                case "duration":
                    result = Duration;
                    break;
                case "fade":
                    result = Fadetime;
                    break;
                case "break":
                    result = Break;
                    break;
                case "play mode":
                    // Play mode is returned as the plain string, never wrapped.
                    return PlayMode;
                case "size":
                    result = Size;
                    break;
            }
            // Names not matched above fall through with a null result, which is passed to the
            // converter as is.
            return FannedValueManager.getInstance().convertToContainerInstance( result, EUiValueType.NONE );
        }

        override protected void setParameterOnLoad(String name, Object value)
        {
            switch (name.ToLowerInvariant())
            {
                // Peak bypasses the base loading path so that a loaded fanned container is
                // unwrapped into a plain value, as in setParameterInternal.
                case "peak":
                    setParameterInternal(name, value);
                    break;
                default:
                    base.setParameterOnLoad(name, value);
                    break;
            }
        }

        override protected bool setParameterInternal(String name, Object value)
        {
            switch (name.ToLowerInvariant())
            {
                case "peak":
                    // Containers are unwrapped before storing so PeakValue holds a value whose
                    // type matches the device value, as canFilter and doFilter require.
                    if (value is IFannedValueContainer && FannedValueManager.getInstance().canConvertToValueInstance(value)) { PeakValue = FannedValueManager.getInstance().convertToValueInstance(value); return true; }
                    PeakValue = value;
                    return true;
                case "play mode":
                    PlayMode = (String)value;
                    return true;
                default:
                    // A value that cannot be unwrapped is handed to the base class instead of
                    // being stored here.
                    if (!FannedValueManager.getInstance().canConvertToValueInstance(value)) break;
                    var containerValue = FannedValueManager.getInstance().convertToValueInstance(value);
                    switch (name.ToLowerInvariant())
                    {
                        // The GUI name "Fade" is stored in Fadetime.
                        case "duration":
                            Duration = containerValue;
                            return true;
                        case "fade":
                            Fadetime = containerValue;
                            return true;
                        case "break":
                            Break = containerValue;
                            return true;
                        case "size":
                            Size = containerValue;
                            return true;
                    }
                    break;
            }
            return base.setParameterInternal(name, value);
        }

        override public bool SupportsAnimation { get { return true; } }

        override protected Bitmap getPicture(int iconSize, long timeInMs)
        {
            double duration = FannedValueManager.ToDouble(Duration, "Hz");
            double fadetime = FannedValueManager.ToDouble(Fadetime, "Hz");
            Bitmap result = new Bitmap(iconSize, iconSize, System.Drawing.Imaging.PixelFormat.Format24bppRgb);
            // The whole-number part of state selects one of four quadrants; each step lasts
            // duration plus fade in the converted units.
            double state = timeInMs / (duration + fadetime);

            switch (PlayMode)
            {
                case "Reverse":
                    state %= 4.0;
                    // Reverse runs through states 3 to 6: bottom right, bottom left, top right,
                    // then top left, since 6 matches neither test below.
                    state += 3.0;
                    break;
                case "Bounce":
                    // Bounce runs through states 0 to 5: top left, top right, bottom left, bottom
                    // right, bottom left, top right.
                    state %= 6.0;
                    break;
                default:
                    state %= 4.0;
                    break;
            }

            state = (int)state;

            using (Graphics g = Graphics.FromImage(result))
            {
                g.Clear(Color.Black);
                int squareSize = iconSize / 2;
                int x = 0;
                int y = 0;
                // State 0 is top left, 1 top right, 2 bottom left, 3 bottom right, so Normal
                // lights the quadrants in that order.
                if (state == 1.0 || state == 3.0 || state == 5.0)
                    x = squareSize;
                if (state == 2.0 || state == 3.0 || state == 4.0)
                    y = squareSize;

                GraphicsPath gp = new GraphicsPath();
                gp.AddEllipse(0, 0, squareSize, squareSize);
                PathGradientBrush pthGrBrush = new PathGradientBrush(gp);
                // The gradient fades from a white center to transparent edges, giving a soft spot
                // of light.
                pthGrBrush.WrapMode = WrapMode.Tile;

                // Set the color along the entire boundary 
                // of the path data.
                pthGrBrush.SurroundColors = new Color[] { Color.Transparent };
                pthGrBrush.CenterColor = Color.White;
                g.FillEllipse(pthGrBrush, x, y, squareSize, squareSize);
                g.FillEllipse(pthGrBrush, x, y, squareSize, squareSize);
                g.FillEllipse(pthGrBrush, x, y, squareSize, squareSize);
                pthGrBrush.Dispose();
                gp.Dispose();
            }
            return result;
        }
    }

    public static class ChaseLogic
    {
        /// <summary>
        /// Returns the intensity of the device at chase position index, or null when it is off.
        /// With 4 devices, 250 ms duration, no fade, no break and length 1, a cycle lasts 1000 ms
        /// and position 2 is fully on from 500 to 749 ms.
        /// </summary>
        public static double? DoCalculateNormal(int index, int length, long timeInMs, int duration, int fadetime, int breaktime, int deviceCount)
        {

            int durationSum = (fadetime + duration) * deviceCount;
            // With a break the run is one fade longer, so the last device can fade out before the
            // break starts.
            if (breaktime > 0) durationSum += fadetime;

            // True from the second cycle on; only then can a fade-out that wraps around the end of
            // the cycle be under way.
            bool restart = timeInMs >= durationSum + breaktime;

            timeInMs = timeInMs % (durationSum + breaktime);

            if (timeInMs < breaktime)
            {
                // Each cycle starts with the break window, during which every device is off.
                return null;
            }
            else
            {
                timeInMs -= breaktime;
            }

            if (timeInMs <= durationSum)
            {
                // A step of length n starts n-1 slots before the device's own slot, so the first
                // devices of a run may get a negative start.
                int startFadingInTime = ((index - (length - 1)) * (duration + fadetime));
                int stableTime = startFadingInTime + fadetime;
                int startFadingOutTime = stableTime + duration * length;
                int endTime = startFadingOutTime + fadetime;
                if (length > 1)
                {
                    if (timeInMs > endTime)
                    {
                        // Moves a wrapped window to the end of the cycle. With 4 devices, length
                        // 2, 250 ms and no fade, position 0 is on from -250 to 250 ms; at 900 ms
                        // its window becomes 750 to 1250 ms.
                        startFadingInTime = ((deviceCount + index - (length - 1)) * (duration + fadetime));
                        stableTime = startFadingInTime + fadetime;
                        startFadingOutTime = stableTime + duration * length;
                        endTime = startFadingOutTime + fadetime;
                    }
                }

                if (endTime > durationSum)
                {
                    // A window that runs past the end of the cycle gets an end time measured from
                    // the next cycle's start.
                    endTime -= durationSum; // end time overlaps over end of chaser run -> calculate new endTime
                }
                if (timeInMs >= startFadingInTime && timeInMs < stableTime && fadetime > 0)
                {   // fade in
                    double intensity = ((double)(timeInMs - startFadingInTime)) / (double)fadetime;

                    return intensity;
                }
                else if (timeInMs >= stableTime && timeInMs < startFadingOutTime)
                {   // on
                    double intensity = 1.0;

                    return intensity;
                }
                else if (timeInMs >= startFadingOutTime && timeInMs < endTime && fadetime > 0)
                {   // fade out
                    double intensity = ((double)(timeInMs - startFadingOutTime)) / (double)fadetime;

                    return 1.0 - intensity;
                }
                else if (restart && endTime < startFadingOutTime && timeInMs < endTime && fadetime > 0)
                {
                    double intensity = ((double)(timeInMs)) / (double)fadetime;

                    return 1.0 - intensity;
                }
            }

            return null;
        }

        /// <summary>
        /// Runs forward and then back; the last device is skipped going forward and the first going
        /// back, so the ends are not lit twice. With 4 devices, 250 ms and length 1, positions 0,
        /// 1, 2 light during the first 750 ms and 3, 2, 1 during the next 750 ms.
        /// </summary>
        public static double? DoCalculateBounce(int index, int length, long timeInMs, int duration, int fadetime, int breaktime, int deviceCount)
        {
            // A run spans deviceCount - length steps, with at least one step.
            int durationSum = (duration + fadetime) * Math.Max(1, deviceCount - length);
            if (breaktime > 0) durationSum += fadetime;

            // The cycle is two runs plus two breaks; restart marks any cycle after the first.
            bool restart = timeInMs > durationSum * 2 + breaktime * 2;

            timeInMs = timeInMs % (durationSum * 2 + breaktime * 2);
            if (timeInMs <= durationSum + fadetime)
            {
                // The last device is excluded here because the return run starts with it.
                if (index < deviceCount - 1)
                {
                    int startFadingInTime = ((index - (length - 1)) * (duration + fadetime));
                    int stableTime = startFadingInTime + fadetime;
                    int startFadingOutTime = stableTime + duration * length;
                    int endTime = startFadingOutTime + fadetime;

                    if (timeInMs >= startFadingInTime && timeInMs < stableTime && fadetime > 0)
                    {   // fade in
                        double intensity = ((double)(timeInMs - startFadingInTime)) / (double)fadetime;

                        return intensity;
                    }
                    else if (timeInMs >= stableTime && timeInMs < startFadingOutTime)
                    {   // on 
                        double intensity = 1.0;

                        return intensity;
                    }
                    else if (timeInMs >= startFadingOutTime && timeInMs < endTime && fadetime > 0)
                    {   // fade out
                        double intensity = ((double)(timeInMs - startFadingOutTime)) / (double)fadetime;

                        return 1.0 - intensity;
                    }
                }
            }

            // With length 1, the fade-out of the last lit device (position 1) of the previous
            // return run is finished at the start of the next cycle.
            if (restart && timeInMs <= fadetime && index == 1 && fadetime > 0 && length == 1)
            {
                double intensity = ((double)(timeInMs)) / (double)fadetime;
                return 1.0 - intensity;
            }

            // After the forward run and one break, the return run begins.
            if (timeInMs > durationSum + breaktime)
            {   // turn around
                timeInMs -= (durationSum + breaktime);
                if (index > 0)
                {
                    // Mirrors the index so the return run counts down from the last device.
                    index = deviceCount - 1 - index;
                    int startFadingInTime = ((index - (length - 1)) * (duration + fadetime));
                    int stableTime = startFadingInTime + fadetime;
                    int startFadingOutTime = stableTime + duration * length;
                    int endTime = startFadingOutTime + fadetime;

                    if (timeInMs >= startFadingInTime && timeInMs < stableTime && fadetime > 0)
                    {   // fade in
                        double intensity = ((double)(timeInMs - startFadingInTime)) / (double)fadetime;

                        return intensity;
                    }
                    else if (timeInMs >= stableTime && timeInMs < startFadingOutTime)
                    {   // on 
                        double intensity = 1.0;

                        return intensity;
                    }
                    else if (timeInMs >= startFadingOutTime && timeInMs < endTime && fadetime > 0)
                    {   // fade out
                        double intensity = ((double)(timeInMs - startFadingOutTime)) / (double)fadetime;

                        return 1.0 - intensity;
                    }
                }
            }

            return null;
        }
    }
}
