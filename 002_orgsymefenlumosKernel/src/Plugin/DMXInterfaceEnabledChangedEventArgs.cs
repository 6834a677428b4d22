using System;
using DMXLIB;

namespace org.symefen.lumos.Kernel.Plugin {
    /// <summary>
    /// A DMX interface was enabled or disabled (System), or one of its output (OUT) or input (IN)
    /// ports.
    /// </summary>
    public class DMXInterfaceEnabledChangedEventArgs : EventArgs {
        public enum EType {
            System,
            OUT,
            IN
        }

        public DMXInterfaceEnabledChangedEventArgs(EType type, DMXInterfaceMetadata dmxInterface, int? port, bool enabled) {
            Type = type;
            Interface = dmxInterface;
            Port = port;
            Enabled = enabled;
        }

        public EType Type { get; private set; }
        public DMXInterfaceMetadata Interface { get; private set; }
        public int? Port { get; private set; }
        public bool Enabled { get; private set; }
    }
}
