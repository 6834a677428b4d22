using org.symefen.lumos.Kernel.Devices;
using org.symefen.lumos.Kernel.Project;
using org.symefen.lumos.Kernel.DeviceProperties;
using org.symefen.lumos.Kernel.Scene.Trigger;
using org.symefen.lumos.Kernel.SceneList;
using org.symefen.lumos.Kernel.Log;
using org.symefen.lumos.Kernel.Mixer.Register;

namespace org.symefen.lumos.Kernel.Scene {
    /// <summary>
    /// A time base for scenes that can follow beats as well as real time.
    /// </summary>
    public interface IRealtimeTimestamp {
        /// <summary>
        /// Call initialize before reading any timestamp.
        /// </summary>
        void initialize();

        /// <summary>
        /// Feeds in a beat; how it is used depends on TriggerStyle.
        /// </summary>
        void TriggerBeat();

        /// <summary>
        /// Decides how TriggerBeat affects the timestamp.
        /// </summary>
        EBeatTriggerStyle TriggerStyle { get; set; }

        /// <summary>
        /// Gets or sets the time factor which shall be applied when recalculating the timestamp.
        /// </summary>
        double TimestampFactor { get; set; }

        /// <summary>
        /// Gets or sets the time factor which shall be applied when recalculating the timestamp if realtime timestamp shall be used.
        /// </summary>
        double RealTimestampFactor { get; set; }

        /// <summary>
        /// The delta in 100 ns units, which is 10,000 per millisecond.
        /// </summary>
        long Timestamp100NanosecondsDelta { get; }

        /// <summary>
        /// Returns the absolute time in the timestamp mnanager in ms.
        /// </summary>
        long TimestampMilliseconds { get; }

        /// <summary>
        /// Gets the delta-value in the timestamp mnanager in ms without taking beats into account.
        /// </summary>
        long TimestampMillisecondsDelta { get; }

        /// <summary>
        /// Gets the delta-value in the timestamp mnanager in ms without taking beats into account.
        /// </summary>
        long RealTimestampMillisecondsDelta { get; }

        /// <summary>
        /// The millisecond delta that does take beats into account.
        /// </summary>
        long BeatTimestampMillisecondsDelta { get; }

        /// <summary>
        /// When true, the timestamps are meant to stop advancing.
        /// </summary>
        bool Stopped { get; set; }
    }
}
