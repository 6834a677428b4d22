/*
 * Emulates a strobe in software by running a timer at the requested frequency. On each tick it
 * raises StrobeOn, waits a fixed on-time taken from HALSettings.EmulateStrobeTime, and then raises
 * StrobeOff. After each tick it compares the measured gap between ticks with the intended period
 * and nudges the timer interval toward that period. Setting Frequency starts, retunes or stops the
 * timer, and Dispose detaches all subscribers.
 */
using LumosLIB.Kernel.Log;
using LumosLIB.Tools;
using System;
using System.Threading;
using System.Timers;

namespace org.symefen.lumos.Kernel.HAL.Handler.Helper
{
    public sealed class StrobeEmulator : IDisposable
    {
        private static readonly ILumosLog log = LumosLogger.getInstance(typeof(StrobeEmulator));

        /// <summary>
        /// Frequency bounds in Hz; the Frequency setter clamps to this range, so 0 means off and 5
        /// is the fastest blink.
        /// </summary>
        public static readonly double EMULATOR_MIN = 0;
        public static readonly double EMULATOR_MAX = 5;

        private readonly System.Timers.Timer timer;
        private readonly int strobeOnTime;

        private double period;
        private long? lastms;
        /// <summary>
        /// Set while a tick is being processed so an overlapping tick can be logged;
        /// System.Timers.Timer raises Elapsed on pool threads, so ticks can overlap if the on-time
        /// plus handlers exceed the interval.
        /// </summary>
        private volatile bool eventRunning = false;
        private readonly string name;

        public StrobeEmulator(string name)
        {
            this.name = name;
            strobeOnTime = HALSettings.EmulateStrobeTime;
            timer = new System.Timers.Timer();
            timer.Elapsed += strobeTimer_Elapsed;
        }

        public event EventHandler StrobeOn;

        public event EventHandler StrobeOff;

        private double frequency = 0;

        public double Frequency
        {
            get { return frequency; }
            set
            {
                // Rounds to one decimal before clamping, so 0.04 becomes 0 and stops the timer,
                // and 2.46 becomes 2.5.
                if (Math.Round(value, 1) > 0) frequency = Math.Round(value, 1).Limit(EMULATOR_MIN, EMULATOR_MAX);
                else frequency = 0;
                if (frequency > 0)
                {
                    //ms Period
                    period = 1000 / Frequency;
                    timer.Interval = period;
                    timer.Enabled = true;
                }
                else
                {
                    timer.Enabled = false;
                    // Clearing the last tick time makes the next run start a fresh measurement
                    // instead of comparing against a stale tick.
                    lastms = null;
                }
            }
        }

        private void strobeTimer_Elapsed(object sender, ElapsedEventArgs e)
        {
            if (eventRunning) log.Warn("StrobeTimer {0} Elapsed while other Event is still running!", name);
            try
            {
                eventRunning = true;
                log.Debug("Strobe On: {0}", name);
                OnStrobeOn(EventArgs.Empty);
                // Blocks the timer thread for the on-time, so the on phase lasts at least
                // strobeOnTime before StrobeOff is raised.
                Thread.Sleep(strobeOnTime);
                log.Debug("Strobe Off: {0}", name);
                OnStrobeOff(EventArgs.Empty);

                #region check correct interval

                long ticks = e.SignalTime.Ticks / TimeSpan.TicksPerMillisecond;
                if (!lastms.HasValue) lastms = ticks;
                else
                {
                    // Drift is the measured gap minus the intended period; for a 400 ms period and
                    // ticks 410 ms apart, div is 10.
                    long div = ticks - lastms.Value - (long)period;
                    log.Debug("Strobe Div / Interval / Current Interval: {0} / {1} / {2}", div, period, timer.Interval);
                    lastms = ticks;
                    //check how long it takes to do all the stuff, change interval.
                    double min = Math.Max(period * 0.01, 5);
                    if (div > min)
                    {
                        timer.Interval -= min;
                        // Resets the measurement so the next tick only records a new baseline,
                        // which gives the changed interval one tick to settle before it is judged
                        // again.
                        lastms = null;
                    }
                    else if (div < -min)
                    {
                        timer.Interval += min;
                        lastms = null;
                    }
                }

                #endregion

            }
            finally
            {
                eventRunning = false;
            }
        }

        private void OnStrobeOn(EventArgs args)
        {
            EventHandler handler = StrobeOn;
            if (handler != null) handler(this, args);
        }

        private void OnStrobeOff(EventArgs args)
        {
            EventHandler handler = StrobeOff;
            if (handler != null) handler(this, args);
        }

        public void Dispose()
        {
            StrobeOff = null;
            StrobeOn = null;
            timer.Dispose();
        }
    }
}
