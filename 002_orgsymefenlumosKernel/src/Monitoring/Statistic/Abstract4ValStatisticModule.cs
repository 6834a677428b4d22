/*
 * Keeps running figures for one sampled value and shows them as one line. Sample takes whatever
 * the subclass's CurrentValue gives and updates the figures, and ToDisplayString reads them; both
 * hold the same lock, so they can be called from different threads.
 */
using System;

namespace org.symefen.lumos.Kernel.Monitoring.Statistic {
    /// <summary>
    /// A statistic of one sampled value showing four values: current, average, minimum and maximum.
    /// </summary>
    public abstract class Abstract4ValStatisticModule : IStatisticModule {
        private readonly object sync = new object();
        private double? current, min, max;
        private double sum;
        private long count;

        protected Abstract4ValStatisticModule(string name) {
            Name = name;
        }

        public string Name { get; private set; }

        /// <summary>
        /// The value to sample now, or null while there is none.
        /// </summary>
        protected abstract double? CurrentValue { get; }

        protected virtual string FormatDoubleValue(double input) {
            return input.ToString(System.Globalization.CultureInfo.InvariantCulture);
        }

        public void Sample() {
            double? v = CurrentValue;
            if (!v.HasValue) return;
            lock (sync) {
                current = v;
                // The first sample seeds min and max through the null coalescing. For samples 3,
                // 5, 1 this gives min 1, max 5, sum 9, count 3, so the average is 3.
                min = Math.Min(min ?? v.Value, v.Value);
                max = Math.Max(max ?? v.Value, v.Value);
                sum += v.Value;
                count++;
            }
        }

        public string ToDisplayString() {
            lock (sync) {
                // Until a value has been sampled, current, min and max are null, so this early
                // return keeps the .Value reads below from throwing.
                if (count == 0) return Name + ": no values";
                return Name + ": Current " + FormatDoubleValue(current.Value) + " / Average " + FormatDoubleValue(sum / count) +
                       " / Min " + FormatDoubleValue(min.Value) + " / Max " + FormatDoubleValue(max.Value);
            }
        }
    }
}
