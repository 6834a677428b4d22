/*
 * Base for typed faders that blend two values into one. Both public entry points handle the
 * percentage at its ends, turn each value into T either directly or through TryConvert (which by
 * default gives null), and then hand start and end weights to the abstract typed fade.
 */
using System;
using org.symefen.lumos.Kernel.PropertyValue;

namespace org.symefen.lumos.Kernel.PropertyValue.Fade
{
    public abstract class AbstractFader<T> : IPropertyValueFader
        where T:class
    {
        protected AbstractFader()
        {
        }

        public virtual IPropertyValue fade(IPropertyValue start, IPropertyValue end, double startPercent, double endPercent)
        {
            if (start == null || end == null)
                throw new ArgumentNullException("start or end is null!");

            // A percentage at or below 0 returns the start instance itself, and one at or above 1
            // returns the end instance, with no copy made.
            if (endPercent <= 0) return start;
            if (endPercent >= 1) return end;
            var startValue = start.Value as T;
            if (startValue == null)
            {
                startValue = TryConvert(start.Value);
            }
            var endValue = end.Value as T;
            if (endValue == null)
            {
                endValue = TryConvert(end.Value);
            }
            // Because T is a class, this compares references; when both conversions failed (both
            // null), end is returned.
            if (startValue == endValue) return end;
            if (startValue == null) return end;
            if (endValue == null) return start;
            var retVal = start.flatClone();
            // The start weight is startPercent*(1-endPercent): startPercent 1 with endPercent 0.25
            // gives 0.75 and 0.25, while startPercent 0.5 gives 0.375 and 0.25, so the weights
            // need not add up to 1.
            retVal.Value = fade(startValue, endValue, startPercent * (1 - endPercent), endPercent);
            // The result is a flat clone of start that carries the end value's timestamp.
            retVal.Timestamp = end.Timestamp;
            return retVal;
        }

        public virtual object fade(object startValue, object endValue, double percent)
        {
            if (startValue == null || endValue == null)
                throw new ArgumentNullException("start or end is null!");

            // Unlike the property-value overload, which falls back to one side, this overload
            // throws when either value cannot be brought to T.
            if (percent <= 0) return startValue;
            if (percent >= 1) return endValue;
            var start = startValue as T;
            if (start == null)
            {
                start = TryConvert(startValue);
            }
            var end = endValue as T;
            if (end == null)
            {
                end = TryConvert(endValue);
            }
            if (start == null || end == null)
                throw new ArgumentException("start or end value have wrong type!");
            // The weights always add up to 1: a percent of 0.3 gives 0.7 for start and 0.3 for
            // end.
            return fade(start, end, (1 - percent), percent);
        }

        protected abstract object fade(T startValue, T endValue, double percentStart, double percentEnd);

        protected virtual T TryConvert(object value)
        {
            return null;
        }
    }
}
