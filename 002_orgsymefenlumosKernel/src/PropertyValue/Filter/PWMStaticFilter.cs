/*
 * Freezes the PWM wave at one position instead of running it over time, with Deflection, a
 * percentage, choosing how far along the wave the group sits. doFilter and getPicture turn the
 * deflection into a time within a fixed 10 000 ms-per-device duration and hand it to PWMFilter's
 * filtering and preview code. Duration, Break and Play Mode are hidden from the parameter list,
 * and Deflection is added in front of the inherited parameters.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using LumosLIB.Kernel.Log;
using LumosLIB.Kernel.Scene.Fanning;
using LumosLIB.Tools;
using org.symefen.lumos.Kernel.PropertyValue.Attachable;
using org.symefen.lumos.Kernel.Scene.Fanning;

namespace org.symefen.lumos.Kernel.PropertyValue.Filter
{
    public class PWMStaticFilter : PWMFilter
    {
        private static readonly ILumosLog log = LumosLogger.getInstance(typeof(PWMStaticFilter));

        private object _deflection;

        /// <summary>
        /// Fixes Duration at 10 000 ms and Break at null in the base, so Deflection alone moves the
        /// wave.
        /// </summary>
        private PWMStaticFilter(object deflection, object peakValue, object fade, string playMode, string direction) :
            base(peakValue, 10_000, null, fade, playMode, direction)
        {
            PeakValue = peakValue;
            Deflection = deflection;
            this.Fade = fade;
            PlayMode = playMode;
            Direction = direction;
        }

        /// <summary>
        /// Defaults match PWMFilter's peak, fade, play mode and direction; Deflection starts as the
        /// given text.
        /// </summary>
        public PWMStaticFilter() : this("{ParameterMaster 1}", null, true, "Normal", "<>") {}

        [UpdateParameter()]
        public object Deflection
        {
            get { return _deflection; }
            set { _deflection = value; }
        }

        public override string Name
        {
            get { return "PWM Static"; }
        }

        protected override ILumosLog Log => log;

        /// <summary>
        /// Deflection, read in the unit passed as "Hz", is scaled and clamped to the duration to
        /// give a per-device time. Multiplying that by the device count, halved for center
        /// directions, places the wave. Example: 4 devices, '&gt;', deflection 50, no break time:
        /// 4999 ms × 4 = 19 996 ms gives value 1.9996, so device 0 is at 1, device 1 at 0.9996, and
        /// devices 2 and 3 at 0.
        /// </summary>
        protected override IPropertyValue doFilter(IPropertyValue input, long timeInMs, long delta)
        {
            int tempDuration = LumosTools.Limit(FannedValueManager.ToInt(Duration, "ms"), 0, int.MaxValue);
            // Scaling by 100 − 1e-10 makes a deflection of 100 give 9999 after the int cast
            // instead of 10 000.
            int outputDuration = (int)LumosTools.Limit(FannedValueManager.ToDouble(Deflection, "Hz") * (100 - 1e-10),
                0.0,
                tempDuration);
            int deviceCount = UsingContext.CalcDeviceCount;

            switch(Direction)
            {
                case "<>":
                case "><":
                    // This resolves to the protected overload, which takes deviceCount as delta
                    // and ignores it; that overload reads the device count from the context
                    // itself.
                    return base.doFilter(input, outputDuration * deviceCount / 2, deviceCount);
                default:
                    return base.doFilter(input, outputDuration * deviceCount, deviceCount);
            }
        }

        protected override AbstractFilter cloneAbstractFilter()
        {
            var filter = new PWMStaticFilter(Deflection, PeakValue, Fade, PlayMode, Direction);
            return filter;
        }

        /// <summary>
        /// Leaves only Deflection to position the wave; Play Mode keeps its stored value, Normal by
        /// default.
        /// </summary>
        protected override IEnumerable<AttachableParameter> ParametersInternal
        {
            get
            {
                var list = base.ParametersInternal.ToList();
                list.RemoveAll(p => p.Name.Equals("Duration"));
                list.RemoveAll(p => p.Name.Equals("Break"));
                list.RemoveAll(p => p.Name.Equals("Play Mode"));

                list.Insert(0, new AttachableParameter("Deflection", "%", typeof(NumericFannedValue)));

                return list;
            }
        }

        /// <summary>
        /// Deflection is wrapped as a fanned container; every other name defers to PWMFilter.
        /// </summary>
        protected override object getParameterInternal(string name)
        {
            object value = null;
            switch(name.ToLowerInvariant())
            {
                case "deflection":
                    value = Deflection;
                    break;
                default:
                    return base.getParameterInternal(name);
            }

            return
                FannedValueManager.getInstance().convertToContainerInstance(value, Lumos.GUI.UICustomization.EUiValueType.Value);
        }

        /// <summary>
        /// Deflection is stored only when it converts to a value instance; otherwise, and for every
        /// other name, the base handles it.
        /// </summary>
        protected override bool setParameterInternal(string name, object value)
        {
            if(FannedValueManager.getInstance().canConvertToValueInstance(value))
            {
                var fanning = FannedValueManager.getInstance().convertToValueInstance(value);
                switch(name.ToLowerInvariant())
                {
                    case "deflection":
                        Deflection = fanning;
                        return true;
                }
            }

            return base.setParameterInternal(name, value);
        }

        /// <summary>
        /// Preview counterpart of doFilter with twelve devices; here the scale is exactly 100, so a
        /// deflection of 100 reaches the full 10 000 ms.
        /// </summary>
        protected override Bitmap getPicture(int iconSize, long timeInMs)
        {
            int tempDuration = LumosTools.Limit(FannedValueManager.ToInt(Duration, "ms"), 0, int.MaxValue);
            int outputDuration = (int)LumosTools.Limit(FannedValueManager.ToDouble(Deflection, "Hz") * (100), 0.0, tempDuration);
            int deviceCount = 12;

            switch(Direction)
            {
                case "<>":
                case "><":
                    return base.getPicture(iconSize, outputDuration * deviceCount / 2);
                default:
                    return base.getPicture(iconSize, outputDuration * deviceCount);
            }
        }

    }
}
