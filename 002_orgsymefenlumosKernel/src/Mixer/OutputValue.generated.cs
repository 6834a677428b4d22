using org.symefen.lumos.Kernel.DeviceProperties;
using org.symefen.lumos.Kernel.HAL;
using org.symefen.lumos.Kernel.Mixer.Register;
using org.symefen.lumos.Kernel.Scene;
using org.symefen.lumos.Kernel.Scene.Fade;

namespace org.symefen.lumos.Kernel.Mixer
{
    /// <summary>
    /// Class to generate unique id for all output value classes.
    /// </summary>
    public static class OutputValueIDGenerator
    {
        private static long id = 0;

        /// <summary>
        /// Returns an unique id for an output value.
        /// </summary>
        /// <returns>Unique id for IOutputValue</returns>
        public static long GetID()
        {
            // Interlocked keeps the IDs unique when values are created on several threads; the
            // first ID returned is 1.
            return System.Threading.Interlocked.Increment(ref id);
        }
    }

    /// <summary>
    /// Empty output container
    /// </summary>
    public class EmptyOutputValue : IOutputValue
    {
        private readonly long _id;

        /// <summary>
        /// Create a new output value
        /// </summary>
        public EmptyOutputValue()
        {
            this._id = OutputValueIDGenerator.GetID();
        }

        /// <summary>
        /// Gets the ID
        /// </summary>
        public long ID
        {
            get
            {
                return _id;
            }
        }


        /// <summary>
        /// An empty output value is never a dynamic value.
        /// </summary>
        public bool IsDynamicValue
        {
            get
            {
                return false;
            }
        }

        /// <summary>
        /// Gets or sets the time stamp.
        /// </summary>
        /// <value>
        /// The time stamp.
        /// </value>
        public HALTimestamp Timestamp { get; set; }

        /// <summary>
        /// Returns only the timing state from the delay and fade progress.
        /// </summary>
        public EOutputResult setOutputTime(long timeInMsAbs, double delayPercent, double fadePercent, bool fadeIn, IMixerRegister register, IProcessable fader)
        {
            // NaN is treated as complete, so a missing or zero length delay or fade does not keep
            // the output running.
            if (delayPercent >= 1 || double.IsNaN(delayPercent))
            {
                // Delay is over: the output only continues while the fade is still in progress.
                if (fadePercent >= 1 || double.IsNaN(fadePercent))
                    return EOutputResult.DELAY_DONE | EOutputResult.FADE_DONE;
                else
                    return EOutputResult.CONTINUE_OUTPUT | EOutputResult.DELAY_DONE;
            }
            else
                return EOutputResult.CONTINUE_OUTPUT;
        }

        /// <summary>
        /// Start the timing, does nothing.
        /// </summary>
        /// <param name="context">The context.</param>
        /// <param name="timestamp">the timestamp.</param>
        public void start(FadeableContext context, RegisterTimestamp timestamp, ulong halTimestampOffset)
        {
        }

        /// <summary>
        /// Always returns null
        /// </summary>
        public IDeviceProperty Property
        {
            get
            {
                return null;
            }
        }

        public long FadeTime { get; set; }

        /// <summary>
        /// Fade down always follows the fade time, and setting it throws.
        /// </summary>
        public long FadeDownTime { get { return FadeTime; } set { throw new System.InvalidOperationException(); } }

        public long? FadeTime2 { get; set; }

        public long DelayTime { get; set; }

        /// <summary>
        /// Delay down always follows the delay time, and setting it throws.
        /// </summary>
        public long DelayDownTime { get { return DelayTime; } set { throw new System.InvalidOperationException(); } }

        public long? DelayTime2 { get; set; }

        public long GetDelayTime()
        {
            // The second time, when set, overrides both the up and the down time.
            return DelayTime2 ?? DelayTime;
        }

        public long GetDelayDownTime()
        {
            return DelayTime2 ?? DelayDownTime;
        }

        public long GetFadeTime()
        {
            return FadeTime2 ?? FadeTime;
        }

        public long GetFadeDownTime()
        {
            return FadeTime2 ?? FadeDownTime;
        }

        public string SourceEntryID
        {
            get
            {
                return null;
            }
            set
            {
            }
        }

        public PropertyValue.IPropertyValue getPropertyValue()
        {
            return null;
        }


        /// <summary>
        /// Clone
        /// </summary>
        public IOutputValue clone()
        {
            // The clone gets a new ID from the generator instead of sharing this one.
            EmptyOutputValue empty = new EmptyOutputValue();
            empty.DelayTime = DelayTime;
            empty.DelayTime2 = DelayTime2;
            empty.FadeTime = FadeTime;
            empty.FadeTime2 = FadeTime2;
            empty.Timestamp = Timestamp;
            return empty;
        }
    }
}
