namespace org.symefen.lumos.Kernel.Electricity {
    using System;

    /// <summary>
    /// Represents an electrical consumer which consumes a static constant amount of energy.
    /// </summary>
    internal class StaticConsumer : IElectricityConsumer {
        private readonly string _id;
        /// <summary>
        /// Readonly, so the reported wattage stays fixed for the life of the instance.
        /// </summary>
        private readonly double _consumption;
        private readonly string _name;

        /// <summary>
        /// Initializes a new instance of the <see cref="StaticConsumer"/> class.
        /// </summary>
        /// <param name="consumption">The <see cref="StaticConsumer.ConsumptionInWatts"/>.</param>
        /// <param name="name">The <see cref="StaticConsumer.Name"/>.</param>
        public StaticConsumer(double consumption, string name) {
            // Zero is accepted, so a device can be registered that draws no power; only negative
            // wattage is rejected.
            if (consumption < 0.0d) {
                throw new ArgumentOutOfRangeException("consumption");
            }
            // Whitespace-only names are rejected as well as null and empty ones.
            if (string.IsNullOrWhiteSpace(name)) {
                throw new ArgumentException("name");
            }

            this._consumption = consumption;
            this._name = name;
            // A new GUID per instance keeps two consumers with the same name and wattage distinct.
            this._id = Guid.NewGuid().ToString();
        }

        /// <inheritdoc />
        public string ID {
            get {
                return this._id;
            }
        }

        /// <inheritdoc />
        public string Name {
            get {
                return this._name;
            }
        }

        /// <inheritdoc />
        public double ConsumptionInWatts {
            get {
                return this._consumption;
            }
        }

        /// <inheritdoc />
        public event EventHandler ConsumptionChanged;
    }
}
