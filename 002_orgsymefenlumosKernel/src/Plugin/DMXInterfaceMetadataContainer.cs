using System;
using System.Collections.Generic;
using DMXLIB;

namespace org.symefen.lumos.Kernel.Plugin {
    /// <summary>
    /// A DMX interface known to the plugin manager: its metadata, whether it is connected, its
    /// heartbeats and the DMX values sent per output port.
    /// </summary>
    public class DMXInterfaceMetadataContainer {
        private readonly Dictionary<int, ulong> portUsage = new Dictionary<int, ulong>();
        private bool available;
        private ulong? heartbeatsRecieved;
        private ulong? heartbeatRestarts;

        public DMXInterfaceMetadataContainer(DMXInterfaceMetadata metadata, IDMXInterfaceFactory factory, bool available) {
            Metadata = metadata;
            Factory = factory;
            this.available = available;
        }

        public event EventHandler AvailableChanged;
        public event EventHandler HeartbeatsReceivedChanged;
        public event EventHandler HeartbeatsRestartsChanged;

        public DMXInterfaceMetadata Metadata { get; private set; }
        public IDMXInterfaceFactory Factory { get; private set; }

        /// <summary>
        /// The open interface while it is enabled.
        /// </summary>
        public IDMXInterface Interface { get; internal set; }

        /// <summary>
        /// True when the interface is not connected, so it can't be opened.
        /// </summary>
        public bool UnusableInterface {
            get { return !Available; }
        }

        public bool Available {
            get { return available; }
            internal set {
                if (available == value) return;
                available = value;
                AvailableChanged?.Invoke(this, EventArgs.Empty);
            }
        }

        /// <summary>
        /// Null while the interface reports no heartbeat.
        /// </summary>
        public ulong? HeartbeatsRecieved {
            get { return heartbeatsRecieved; }
            internal set {
                heartbeatsRecieved = value;
                HeartbeatsReceivedChanged?.Invoke(this, EventArgs.Empty);
            }
        }

        public ulong? HeartbeatRestarts {
            get { return heartbeatRestarts; }
            internal set {
                heartbeatRestarts = value;
                HeartbeatsRestartsChanged?.Invoke(this, EventArgs.Empty);
            }
        }

        /// <summary>
        /// The number of DMX values sent per output port.
        /// </summary>
        public Dictionary<int, ulong> PortUsage {
            get { lock (portUsage) return new Dictionary<int, ulong>(portUsage); }
        }

        internal void AddPortUsage(int port, int values) {
            lock (portUsage) {
                ulong count;
                portUsage.TryGetValue(port, out count);
                portUsage[port] = count + (ulong)values;
            }
        }

        public override string ToString() {
            return Metadata.ToDisplayString();
        }
    }
}
