/*
 * Measures elapsed time against two time slots fetched from TimeManager under the id plus "-TS"
 * and "-RTS". A start tick is taken from each slot on first use, or given to a constructor. Each
 * delta property subtracts that start from the slot's current NowTicks and divides by
 * TimeSpan.TicksPerMillisecond for the millisecond forms. Stopped freezes the scaled delta by
 * moving the stored start along with the clock. TriggerBeat adds to a separate beat offset, read
 * through BeatTimestampMillisecondsDelta, and Dispose (also run by the finalizer) removes both
 * slots.
 */
using org.symefen.lumos.Kernel.Time;
using System;
using System.Threading;
using System.Threading.Tasks;

namespace org.symefen.lumos.Kernel.Scene
{
    public sealed class RealtimeTimestamp : IDisposable, IRealtimeTimestamp
    {
        private readonly string id;
        private long timestamp;
        private long stoppedTimestamp;
        /// <summary>
        /// While this is false, the getters below call initialize lazily, so a start tick passed to
        /// a constructor is not overwritten.
        /// </summary>
        private bool initialized;
        private readonly ITimeSlot timestampSlot;
        private readonly ITimeSlot realTimestampSlot;

        public RealtimeTimestamp() : this(Guid.NewGuid().ToString())
        {
        }

        private bool stopped = false;

        public RealtimeTimestamp(string id)
        {
            this.id = id;
            timestampSlot = TimeManager.getInstance().getOrCreateTimeSlot(id + "-TS");
            realTimestampSlot = TimeManager.getInstance().getOrCreateTimeSlot(id + "-RTS");
        }


        public RealtimeTimestamp(long timestamp) : this(timestamp, Guid.NewGuid().ToString())
        {
        }

        public RealtimeTimestamp(long timestamp, string id) : this(id)
        {
            // Both start values take the same tick count, although they are later compared against
            // different slots.
            Timestamp = RealTimestamp = timestamp;
            initialized = true;
            stopped = false;
        }

        ~RealtimeTimestamp()
        {
            Dispose();
        }

        public string ID
        {
            get
            {
                return id;
            }
        }

        public EBeatTriggerStyle TriggerStyle { get; set; }

        private long Timestamp
        {
            // While stopped, this value moves with the clock, so NowTicks minus it stays equal to
            // the elapsed ticks frozen at the stop.
            get { if (Stopped) return TimestampSlot.NowTicks - stoppedTimestamp; else return timestamp; }
            set { timestamp = value; }
        }

        private long RealTimestamp { get; set; }


        /// <summary>
        /// Resets both start ticks to the slots' current time, so every delta restarts from zero,
        /// and clears the stopped state.
        /// </summary>
        public void initialize()
        {
            TimestampSlot.initialize();
            Timestamp = TimestampSlot.NowTicks;

            RealTimestampSlot.initialize();
            RealTimestamp = RealTimestampSlot.NowTicks;
            initialized = true;

            stopped = false;
        }

        public void TriggerBeat()
        {
            switch (TriggerStyle)
            {
                case EBeatTriggerStyle.Static:
                    break;
                case EBeatTriggerStyle.Hold:
                    // Adds one second of ticks (1e7 × 100 ns) at once, scaled by
                    // RealTimestampFactor; for example, a factor of 0.5 adds 5,000,000 ticks,
                    // which is 500 ms.
                    Interlocked.Add(ref _beatTimestampDelta, (long)(1e+7 * RealTimestampFactor));
                    break;
                case EBeatTriggerStyle.Fade:
                    // The lock makes checking _beatRunning and starting the task one step, so a
                    // trigger during a running fade extends its budget by 1000 instead of starting
                    // a second loop.
                    lock (_beatLock)
                    {
                        if (!_beatRunning)
                        {
                            _taskToDoTime = 1000;
                            _beatRunning = true;
                            Task.Factory.StartNew(FadeBeatDelta);
                        }
                        else
                        {
                            _taskToDoTime += 1000;
                        }
                    }
                    break;
            }
        }

        int _taskToDoTime;
        long _beatTimestampDelta;
        readonly object _beatLock = new object();
        bool _beatRunning;

        /// <summary>
        /// Each pass spends 50 of the budget and adds 500,000 ticks scaled by RealTimestampFactor.
        /// A budget of 1000 gives 20 passes, so one trigger adds the same second as Hold, spread
        /// over the pauses. _beatRunning is cleared under the lock, so a later trigger starts a new
        /// task.
        /// </summary>
        private void FadeBeatDelta()
        {
            while (true)
            {
                lock (_beatLock)
                {
                    if (_taskToDoTime <= 0) { _beatRunning = false; break; }
                    _taskToDoTime -= 50;
                }
                Interlocked.Add(ref _beatTimestampDelta, (long)(500000d * RealTimestampFactor));
                Thread.Sleep(10);
            }
        }

        private ITimeSlot TimestampSlot
        {
            get
            {
                return timestampSlot;
            }
        }

        private ITimeSlot RealTimestampSlot
        {
            get
            {
                return realTimestampSlot;
            }
        }

        public double TimestampFactor { get { return TimestampSlot.TimeFactor; } set { TimestampSlot.TimeFactor = value; } }
        public double RealTimestampFactor { get { return RealTimestampSlot.TimeFactor; } set { RealTimestampSlot.TimeFactor = value; } }

        private long Timestamp100Nanoseconds
        {
            get
            {
                if (!initialized) initialize();
                return Timestamp;
            }
        }

        public long Timestamp100NanosecondsDelta
        {
            get
            {
                // While stopped, this returns the elapsed ticks frozen at the stop.
                return TimestampSlot.NowTicks - Timestamp100Nanoseconds;
            }
        }

        public long TimestampMilliseconds
        {
            get
            {
                if (!initialized) initialize();
                return Timestamp / TimeSpan.TicksPerMillisecond;
            }
        }

        public long TimestampMillisecondsDelta
        {
            get
            {
                return Timestamp100NanosecondsDelta / TimeSpan.TicksPerMillisecond;
            }
        }

        public long RealTimestamp100Nanoseconds
        {
            get
            {
                if (!initialized) initialize();
                return RealTimestamp;
            }
        }

        private long RealTimestamp100NanosecondsDelta
        {
            get
            {
                return RealTimestampSlot.NowTicks - RealTimestamp100Nanoseconds;
            }
        }

        private long RealTimestampMilliseconds
        {
            get
            {
                if (!initialized) initialize();
                return RealTimestamp / TimeSpan.TicksPerMillisecond;
            }
        }

        public long RealTimestampMillisecondsDelta
        {
            get
            {
                return RealTimestamp100NanosecondsDelta / TimeSpan.TicksPerMillisecond;
            }
        }


        public long BeatTimestampMillisecondsDelta
        {
            get
            {
                // Interlocked.Read keeps the 64-bit read atomic against the concurrent adds from
                // TriggerBeat and the fade loop.
                return Interlocked.Read(ref _beatTimestampDelta) / TimeSpan.TicksPerMillisecond;
            }
        }

        /// <summary>
        /// The result has a new GUID id and its own slots, with its start tick shifted by delta.
        /// </summary>
        public RealtimeTimestamp @add(long delta)
        {
            return new RealtimeTimestamp(Timestamp100Nanoseconds + delta);
        }

        public bool Stopped
        {
            get
                        => stopped;
            set
            {
                // Example: start at 1000, stop at 1500 stores 500; at 2000 Timestamp reads 1500,
                // so the delta is 500; resuming at 3000 sets the start to 2500, so the delta
                // carries on from 500. Setting the current value again changes nothing.
                if (!value && stopped) timestamp = TimestampSlot.NowTicks - stoppedTimestamp;
                else if (!stopped & value) stoppedTimestamp = TimestampSlot.NowTicks - timestamp;
                stopped = value;
            }
        }



        #region IDisposable Member

        public void Dispose()
        {
            // Each removal is wrapped on its own, so a failure on the first slot still lets the
            // second be removed.
            try
            {
                TimeManager.getInstance().removeTimeSlot(TimestampSlot.ID);
            }
            catch { }

            try
            {
                TimeManager.getInstance().removeTimeSlot(RealTimestampSlot.ID);
            }
            catch { }
        }

        #endregion

    }
}
