/*
 * Runs a virtual clock that advances by real UTC time elapsed since the last read, multiplied by a
 * time factor. Each NowTicks read adds that scaled time under one lock, and the first read after
 * construction or initialize starts the clock at real time.
 */
using System;

namespace org.symefen.lumos.Kernel.Time
{
    class TimeSlot : ITimeSlot
    {
        private readonly string id;

        /// <summary>
        /// Real UtcNow ticks at the previous advance, the base for measuring elapsed time.
        /// </summary>
        private long lastCallBackup;

        private readonly object incTimestampLocker = new object();
        private long? incTimestamp = null;

        private double timeFactor = 1;

        public TimeSlot(string id)
        {
            this.id = id;
        }

        public string ID
        {
            get { return id; }
        }

        public double TimeFactor
        {
            get { return timeFactor; }
            set
            {
                lock (incTimestampLocker)
                {
                    // Folds in time elapsed so far at the old factor, so the new factor applies
                    // only from this point on.
                    if (incTimestamp != null)
                        incrementTimestamp();
                    timeFactor = value;
                }
            }
        }

        public long NowTicks
        {
            get
            {
                lock (incTimestampLocker)
                {
                    incrementTimestamp();
                    return incTimestamp.Value;
                }
            }
        }

        public void initialize()
        {
            lock (incTimestampLocker)
            {
                this.incTimestamp = null;
            }
        }

        private void incrementTimestamp() 
        {
            var now = DateTime.UtcNow.Ticks;
            if (incTimestamp == null)
            {
                incTimestamp = now;
            }
            else
            {
                // For example, 100 real ticks at factor 2 add 200 virtual ticks.
                double tmp = now - lastCallBackup;
                tmp = tmp * TimeFactor;
                incTimestamp = incTimestamp + (long) tmp;
            }
            lastCallBackup = now;
        }
    }
}
