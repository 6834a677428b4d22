using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;

namespace org.symefen.lumos.Kernel.Electricity
{
    /// <summary>
    /// A power source (a circuit, a distribution, a phase...) in a tree of sources: the current
    /// it can deliver (PossibleAmps at Voltage) and the current its consumers draw, by consumer
    /// ID. SumUsageAmps adds up the consumers and all sub sources; a consumer's current is the
    /// average of the values reported since the last ResetAvgValues.
    /// </summary>
    [Serializable]
    public class PowerSource
    {
        public const double DEFAULT_VOLTAGE = 230;

        private readonly Dictionary<string, ConsumerCurrent> _consumers = new Dictionary<string, ConsumerCurrent>();
        private readonly List<PowerSource> _subSources = new List<PowerSource>();

        public PowerSource(string id)
        {
            if (string.IsNullOrEmpty(id)) throw new ArgumentNullException(nameof(id));
            ID = id;
            Displayed = true;
            Voltage = DEFAULT_VOLTAGE;
        }

        public string ID { get; private set; }

        public string Name { get; set; }

        public uint Number { get; set; }

        /// <summary>
        /// Whether the source is shown in the consumption overview.
        /// </summary>
        public bool Displayed { get; set; }

        public uint PossibleAmps { get; set; }

        public double Voltage { get; private set; }

        public double PossibleWatts => PossibleAmps * Voltage;

        public PowerSource Parent { get; private set; }

        public ReadOnlyCollection<PowerSource> SubSources
        {
            get { lock (_subSources) return _subSources.ToList().AsReadOnly(); }
        }

        public IEnumerable<string> Consumers
        {
            get { lock (_consumers) return _consumers.Keys.ToList(); }
        }

        /// <summary>
        /// Current of the consumers and of all sub sources.
        /// </summary>
        public double SumUsageAmps
        {
            get
            {
                double own;
                lock (_consumers) own = _consumers.Values.Sum(c => c.Average);
                return own + SubSources.Sum(c => c.SumUsageAmps);
            }
        }

        public double SumUsageWatts => SumUsageAmps * Voltage;

        /// <summary>
        /// Reports the current a consumer of this source draws now.
        /// </summary>
        public double this[string consumerID]
        {
            set
            {
                lock (_consumers)
                {
                    ConsumerCurrent c;
                    if (!_consumers.TryGetValue(consumerID, out c))
                        _consumers[consumerID] = c = new ConsumerCurrent();
                    c.Add(value);
                }
            }
        }

        public void AddConsumer(string consumerID, double amps)
        {
            this[consumerID] = amps;
        }

        public bool RemoveConsumer(string consumerID)
        {
            lock (_consumers) return _consumers.Remove(consumerID);
        }

        public bool HasConsumer(string consumerID)
        {
            lock (_consumers) return _consumers.ContainsKey(consumerID);
        }

        /// <summary>
        /// Starts a new averaging period with each consumer's last reported current.
        /// </summary>
        public void ResetAvgValues()
        {
            lock (_consumers)
                foreach (ConsumerCurrent c in _consumers.Values) c.Reset();
        }

        public void AddSubSource(PowerSource source)
        {
            if (source == null) throw new ArgumentNullException(nameof(source));
            lock (_subSources)
            {
                if (_subSources.Contains(source)) return;
                _subSources.Add(source);
            }
            source.Parent = this;
        }

        public bool RemoveSubSource(PowerSource source)
        {
            bool removed;
            lock (_subSources) removed = _subSources.Remove(source);
            if (removed) source.Parent = null;
            return removed;
        }

        public bool RemoveSubSource(string id)
        {
            PowerSource source = SubSources.FirstOrDefault(c => c.ID == id);
            return source != null && RemoveSubSource(source);
        }

        public override string ToString()
        {
            return Name + " (" + PossibleAmps + " A)";
        }

        [Serializable]
        private class ConsumerCurrent
        {
            private double _last, _sum;
            private int _count;

            public double Average => _count > 0 ? _sum / _count : _last;

            public void Add(double amps)
            {
                _last = amps;
                _sum += amps;
                _count++;
            }

            public void Reset()
            {
                _sum = 0;
                _count = 0;
            }
        }
    }
}
