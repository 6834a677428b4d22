/*
 * Immutable set of nullable fade and delay values for the normal, down and out cases, with two
 * checks that tell whether a down value really differs from its normal value.
 */
namespace org.symefen.lumos.Kernel.SceneList.ValuesStack
{
    public sealed class FadeDelayTimings
    {
        public readonly long? Fade;
        public readonly long? FadeDown;
        public readonly long? FadeOut;
        public readonly long? Delay;
        public readonly long? DelayDown;
        public readonly long? DelayOut;

        public FadeDelayTimings(long? fade, long? fadeDown, long? delay, long? delayDown, long? fadeOut = null, long? delayOut = null)
        {
            Fade = fade;
            FadeDown = fadeDown;
            Delay = delay;
            DelayDown = delayDown;
            FadeOut = fadeOut;
            DelayOut = delayOut;
        }

        /// <summary>
        /// Shortcut for non-null values: fade fills Fade, FadeDown and FadeOut, and delay fills all
        /// three delays, so both Down checks return false.
        /// </summary>
        public FadeDelayTimings(long fade, long delay) : this(fade, fade, delay, delay, fade, delay) { }

        public bool DownFadesExisting
        {
            get
            {
                // A missing down value never counts; a down value with no normal value always
                // counts; otherwise Fade 200 with FadeDown 200 gives false.
                if (FadeDown == null) return false;
                if (Fade == null) return true;
                return ! Equals(Fade, FadeDown);
            }
        }

        public bool DownDelaysExisting
        {
            get
            {
                if (DelayDown == null) return false;
                if (Delay == null) return true;
                return ! Equals(Delay, DelayDown);
            }
        }
    }
}
