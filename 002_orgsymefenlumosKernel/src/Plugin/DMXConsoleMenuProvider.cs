/*
 * Console menu that lists DMX interfaces and lets a user set DMX output values through its own
 * register or inject DMX input values through the plugin manager, passing itself as the value
 * source named Console in both cases. handleInput dispatches on the first token: it returns null
 * for exit and the help text for anything it does not know. The register is created in the
 * constructor and released in Dispose.
 */
using System;
using System.Linq;
using System.Text;
using org.symefen.lumos.Kernel;
using org.symefen.lumos.Kernel.DMX.Register;
using org.symefen.lumos.Kernel.Devices;
using org.symefen.lumos.Kernel.Mixer;
using org.symefen.lumos.Kernel.Run;
using System.Collections.ObjectModel;
using LumosLIB.Tools;
using DMXLIB;
using LumosLIB.Kernel.Log;

namespace org.symefen.lumos.Kernel.Plugin {
    class DMXConsoleMenuProvider : IConsoleMenuProvider, IDisposable, IValueSource {
        /// <summary>
        /// Null after Dispose.
        /// </summary>
        IDMXRegister reg;

        public DMXConsoleMenuProvider() {
            reg = org.symefen.lumos.Kernel.DMX.DMXOutputUniverse.getInstance().createRegister("DMXConsoleMenuProvider");
        }

        public string MenuDescriptor {
            get { return "DMX Command Line Control"; }
        }

        public int SortIndex {
            get { return 10; }
        }

        public string Menu {
            get {
                return Environment.NewLine
                    + "interfaces: Prints a list of DMX Interfaces." + Environment.NewLine
                    + "exit: Return to the main menu." + Environment.NewLine
                    + "dmxout ([channel] [val])+: Sets DMX-Out values." + Environment.NewLine
                    + "dmxin ([channel] [val])+: Sets DMX-In values." + Environment.NewLine
                    + Environment.NewLine;
            }
        }

        public string handleInput(string[] inputParts, string sessionID) {
            switch (inputParts[0].ToLowerInvariant()) {
                case "interfaces":
                    return printInterfaces();
                case "dmxout":
                    // Tokens after the command are read as address/value pairs. "dmxout 1 255 5 0"
                    // has five parts, so i=2 handles (1,255) and i=4 handles (5,0). A trailing
                    // unpaired token is ignored, and with no pairs at all the success text is
                    // still returned.
                    for (var i = 2; i < inputParts.Length; i += 2) {
                        try {
                            var adr = DMXAddress.FromString(inputParts[i - 1]);
                            // Convert.ToByte throws for text outside 0–255 or text that is not
                            // numeric, and the catch turns this into "Invalid Format"; pairs
                            // before the failing one have already been applied.
                            var val = Convert.ToByte(inputParts[i]);
                            // One parsed address can expand to several channels, all set to the
                            // same value.
                            foreach (var channel in adr.Adresses) {
                                reg.setDMXValue(channel, val, this);
                            }
                        }
                        catch {
                            return "Invalid Format" + Environment.NewLine;
                        }
                    }
                    return "DMX-Out Values Set" + Environment.NewLine;
                case "dmxin":
                    for (var i = 2; i < inputParts.Length; i += 2) {
                        try {
                            var adr = DMXAddress.FromString(inputParts[i - 1]);
                            var val = Convert.ToByte(inputParts[i]);
                            foreach (var channel in adr.Adresses) {
                                // Same pair parsing as dmxout, but the values go to the DMX input
                                // side through the plugin manager.
                                PluginManager.getInstance().SetDMXInValue(channel, val, this);
                            }
                        }
                        catch {
                            return "Invalid Format" + Environment.NewLine;
                        }
                    }
                    return "DMX-In Values Set" + Environment.NewLine;
                case "exit":
                    // Null tells the caller to leave this menu.
                    return null;
                default:
                    return Menu;
            }
        }

        public string getPwd(string sessionID) {
            return MenuDescriptor;
        }

        /// <summary>
        /// Builds two sections: usable registered plugins by vendor and model, then each used
        /// interface with its connection state, any heartbeat counters and the number of values
        /// sent per output port.
        /// </summary>
        private string printInterfaces() {
            StringBuilder b = new StringBuilder().AppendLine();
            // A lazy query, evaluated again for the count, the loop and the NotEmpty check.
            var available = PluginManager.getInstance().AvailableInterfaces.Where(c => !c.UnusableInterface);
            b.Append("DMX Plugins registered: ").Append(available.Count()).AppendLine();
            foreach (var container in available.Select(c => c.Metadata)) {
                b.AppendFormat(" - {0}, {1}", container.Vendor, container.Model).AppendLine();
            }
            if (available.NotEmpty()) b.AppendLine();
            ReadOnlyCollection<DMXInterfaceMetadataContainer> values = PluginManager.getInstance().UsedInterfaces;
            b.Append("Used DMX Interfaces: ").Append(values.Count).AppendLine();
            var i = 0;
            foreach (var iface in values) {
                // A line of 30 tildes separates interfaces; i++ > 0 skips it before the first.
                if (i++ > 0) b.AppendLine("".PadLeft(30, '~'));
                // Argument {3} is printed first, so a disconnected interface reads "NOT CONNECTED
                // - serial, vendor, model".
                b.AppendFormat(" - {3}{0}, {1}, {2}", iface.Metadata.SerialNr, iface.Metadata.Vendor, iface.Metadata.Model, iface.Available ? string.Empty : "NOT CONNECTED - ").AppendLine();
                if (iface.HeartbeatsRecieved != null) b.AppendFormat("  - Heartbeats received: {0}", iface.HeartbeatsRecieved.Value.FormatDecimal()).AppendLine();
                if (iface.HeartbeatRestarts != null) b.AppendFormat("  - Heartbeat restarts: {0}", iface.HeartbeatRestarts.Value.FormatDecimal()).AppendLine();
                var usage = iface.PortUsage;
                foreach(var port in iface.Metadata.OutputPorts){
                    // Ports with no usage entry show 0.
                    b.AppendFormat("  * Port {0} sent {1} DMX Values", port, usage.TryGetWithDefault(port, 0UL).FormatDecimal()).AppendLine();
                }
            }
            b.AppendLine();
            string result = b.ToString();
            return result;
        }

        public void Dispose() {
            // Repeat calls do nothing once the register is null.
            if (reg != null) {
                reg.Dispose();
                reg = null;
            }
        }


        string IValueSource.SourceID {
            get { return "Console"; }
        }

        string IValueSource.Name {
            get { return "Console"; }
        }

        bool IValueSource.Active {
            // The console counts as an active value source only while the kernel is running.
            get { return KernelRunManager.getInstance().KernelRunning; }
        }
    }
}
