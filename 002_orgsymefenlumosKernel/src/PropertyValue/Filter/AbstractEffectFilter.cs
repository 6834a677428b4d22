/*
 * Base for time-driven effect filters: the sealed doFilter measures the milliseconds since its
 * previous call, keeps a running total, and passes both to the subclass's three-argument doFilter.
 * Each instance gets its own random source, and fanned children are fresh instances of the same
 * concrete type.
 */
using System;
using System.Collections.Generic;
using org.symefen.lumos.Kernel.PropertyValue.Attachable;

namespace org.symefen.lumos.Kernel.PropertyValue.Filter
{
    public abstract class AbstractEffectFilter : AbstractFilter
    {
        private readonly Random rnd;

        private long timeBackup = 0;
        private long timeInternal = 0;
        protected Random RNG => rnd;

        protected AbstractEffectFilter(string attachableGroup) : base(Guid.NewGuid().ToString(), attachableGroup)
        {
            // The new GUID-based ID is mixed into the tick count, so instances created within the
            // same tick usually get different seeds.
            rnd = new Random(unchecked((int)(Environment.TickCount ^ ID.GetHashCode())));
        }

        protected AbstractEffectFilter() : this(AttachableConstants.EFFECT_TYPE_DISPLAYNAME)
        {

        }

        protected abstract IPropertyValue doFilter(IPropertyValue input, long timeInMs, long delta);

        protected override void clearFannedChildrenBlocksInternal()
        {
        }

        protected override IEnumerable<AbstractFilter> getFannedChildrenBlockInternal(int count)
        {
            for (int i = 0; i < count; ++i)
            {
                var ret = (AbstractEffectFilter)Activator.CreateInstance(this.GetType());
                yield return ret;
            }
        }

        public sealed override IPropertyValue doFilter(IPropertyValue input)
        {
            var timeNow = Timestamp.RealTimestampMillisecondsDelta;
            // A timestamp lower than the last one restarts timing from zero. For example, last 500
            // and now 200 give a delta of 200 and a total of 200.
            if (timeNow < timeBackup)
            {
                timeBackup = 0;
                timeInternal = 0;
                DeltaReset();
            }

            var delta = timeNow - timeBackup;
            timeBackup = timeNow;
            timeInternal += delta;

            return doFilter(input, timeInternal, delta);
        }

        protected virtual void DeltaReset()
        {
        }
    }
}
