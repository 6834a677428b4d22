using System;
using System.Collections.Generic;
using System.Globalization;

namespace org.symefen.lumos.Kernel.Monitoring {
    /// <summary>
    /// One monitored value of a user (module), e.g. a counter or a measured time.
    /// </summary>
    public class MonitorSlot {
        private readonly object sync = new object();
        private readonly HashSet<double> distinct = new HashSet<double>();
        private double value;
        private double valueBackup;
        private long samples;

        public MonitorSlot(int id, string user, string name, EMonitorSlotType type) {
            ID = id;
            User = user;
            Name = name;
            Type = type;
            Min = double.NaN;
            Max = double.NaN;
        }

        public int ID { get; private set; }
        public string User { get; private set; }
        public string Name { get; private set; }
        public EMonitorSlotType Type { get; private set; }
        public double Min { get; private set; }
        public double Max { get; private set; }

        /// <summary>
        /// Averages the values given to SetMonitoringValue (and Reset) instead of keeping the last.
        /// </summary>
        public bool UseAverage { get; set; }

        /// <summary>
        /// A format with {0} for TitleValue; a slot with a title message is shown in the title.
        /// </summary>
        public string TitleMessage { get; set; }

        public bool DisplayInTitle {
            get { return TitleMessage != null; }
        }

        public double Value {
            get { lock (sync) return value; }
        }

        /// <summary>
        /// The value of the last finished period (second or Reset).
        /// </summary>
        public double ValueBackup {
            get { lock (sync) return valueBackup; }
        }

        public double TitleValue {
            get { return IsPeriodic ? ValueBackup : Value; }
        }

        private bool IsPeriodic {
            get { return Type == EMonitorSlotType.ResetCounter || Type == EMonitorSlotType.MOMENTARY || Type == EMonitorSlotType.CountCalls; }
        }

        public void Increment() {
            lock (sync) {
                value++;
                track(value);
            }
        }

        public void SetMonitoringValue(double v) {
            lock (sync) {
                switch (Type) {
                    case EMonitorSlotType.CountCalls:
                    case EMonitorSlotType.CountCallsReset:
                        distinct.Add(v);
                        value = distinct.Count;
                        break;
                    default:
                        samples++;
                        value = UseAverage ? value + (v - value) / samples : v;
                        track(v);
                        break;
                }
            }
        }

        /// <summary>
        /// Ends the current period: its value moves to ValueBackup (averaged over periods when
        /// UseAverage is set) and counting starts again.
        /// </summary>
        public void Reset() {
            lock (sync) {
                samples++;
                valueBackup = UseAverage ? valueBackup + (value - valueBackup) / samples : value;
                track(value);
                value = 0;
                distinct.Clear();
            }
        }

        /// <summary>
        /// Called every second by the monitoring manager.
        /// </summary>
        internal void Tick() {
            if (IsPeriodic) Reset();
        }

        private void track(double v) {
            if (double.IsNaN(Min) || v < Min) Min = v;
            if (double.IsNaN(Max) || v > Max) Max = v;
        }

        public string ToString2() {
            return string.Format(CultureInfo.InvariantCulture, "[{0}] {1}: {2} ({3}, Min {4}, Max {5}{6})", ID, Name,
                Math.Round(TitleValue, 2), Type, Min, Max, UseAverage ? ", Average" : string.Empty);
        }

        public override string ToString() {
            return User + "/" + Name;
        }
    }
}
