using org.symefen.lumos.Kernel.Mixer;
using org.symefen.lumos.Kernel.PropertyValue;
using org.symefen.lumos.Kernel.DeviceProperties;
using org.symefen.lumos.Kernel.Scene.Fade;
using org.symefen.lumos.Kernel.Mixer.Register;
using org.symefen.lumos.Kernel.Scene.Entry;
using org.symefen.lumos.Kernel.HAL;
using org.symefen.lumos.Kernel.Log;

namespace org.symefen.lumos.Kernel.Scene {
    /// <summary>
    /// One computed output for a single device property, carrying its timing.
    /// </summary>
    public interface IOutputValue {
        long ID { get; }
        HALTimestamp Timestamp { get; }

        /// <summary>
        /// timeInMsAbs is absolute; delayPercent and fadePercent show progress; the flags returned
        /// say whether output continues or a phase is done.
        /// </summary>
        EOutputResult setOutputTime(long timeInMsAbs, double delayPercent, double fadePercent, bool fadeIn, IMixerRegister register, IProcessable fader);
        /// <summary>
        /// Call start before setOutputTime so the value has its context and timestamps.
        /// </summary>
        void start(FadeableContext context, RegisterTimestamp timestamp, ulong halTimestampOffset);

        IDeviceProperty Property { get; }

        /// <summary>
        /// Gets or sets the value specifying how long the value should fade in in microseconds.
        /// </summary>
        /// <returns></returns>
        long FadeTime { get; set; }

        /// <summary>
        /// Gets or sets the value specifying how long the value should fade out in microseconds.
        /// </summary>
        /// <returns></returns>
        long FadeDownTime { get; set; }

        /// <summary>
        /// An optional second fade time; null means it is not set.
        /// </summary>
        long? FadeTime2 { get; set; }

        /// <summary>
        /// Gets or sets the time value how long the value hsoiuld be delayed in microseconds.
        /// </summary>
        /// <returns></returns>
        long DelayTime { get; set; }

        /// <summary>
        /// Gets or sets the time value how long the value hsoiuld be delayed when Autostepping in microseconds.
        /// </summary>
        /// <returns></returns>
        long DelayDownTime { get; set; }

        /// <summary>
        /// An optional second delay; null means it is not set.
        /// </summary>
        long? DelayTime2 { get; set; }

        /// <summary>
        /// These getters return the time in effect, while the properties hold the stored values.
        /// </summary>
        long GetFadeTime();
        long GetFadeDownTime();
        long GetDelayTime();
        long GetDelayDownTime();

        /// <summary>
        /// Sets or gets an optional entryId, that can be used to correlate an IOutputValue back to an entry.
        /// </summary>
        string SourceEntryID { get; set; }

        /// <summary>
        /// Gives the value to send out for Property.
        /// </summary>
        IPropertyValue getPropertyValue();

        /// <summary>
        /// Copies the value so that one timing can be changed without touching the other.
        /// </summary>
        IOutputValue clone();
        /// <summary>
        /// True when the value changes over time, for example through an effect, instead of staying
        /// fixed.
        /// </summary>
        bool IsDynamicValue { get; }
    }
}
