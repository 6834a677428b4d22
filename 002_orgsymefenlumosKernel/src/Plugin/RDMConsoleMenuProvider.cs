/*
 * Console menu for RDM-capable interfaces that lists them and runs a device discovery over every
 * output port of each used RDM interface, returning the results as text. It holds no state; each
 * command queries the plugin manager afresh.
 */
using System;
using System.Linq;
using System.Text;
using org.symefen.lumos.Kernel.Run;
using LumosLIB.Tools;
using DMXLIB;
using LumosLIB.Kernel.Log;

namespace org.symefen.lumos.Kernel.Plugin {
    class RDMConsoleMenuProvider : IConsoleMenuProvider {
        public string MenuDescriptor {
            get { return "RDM Command Line Control"; }
        }

        public int SortIndex {
            get { return 10; }
        }

        public string Menu {
            get {
                return Environment.NewLine
                    + "interfaces: Prints a list of RDM capable Interfaces." + Environment.NewLine
                    + "discovery: Does a Discovery for all active Interfaces." + Environment.NewLine
                    + "exit: Return to the main menu." + Environment.NewLine
                    + Environment.NewLine;
            }
        }

        /// <summary>
        /// Returns null for exit so the caller leaves the menu, and the help text for unknown
        /// commands.
        /// </summary>
        public string handleInput(string[] inputParts, string sessionID) {
            switch (inputParts[0].ToLowerInvariant()) {
                case "interfaces":
                    return printInterfaces();
                case "discovery":
                    return doDiscovery();
                case "exit":
                    return null;
                default:
                    return Menu;
            }
        }

        public string getPwd(string sessionID) {
            return MenuDescriptor;
        }

        private string printInterfaces() {
            StringBuilder b = new StringBuilder().AppendLine();
            // Only usable plugins whose metadata reports RDM support are listed.
            var available = PluginManager.getInstance().AvailableInterfaces.Where(c => !c.UnusableInterface && c.Metadata.HasRDM);
            b.Append("RDM Plugins registered: ").Append(available.Count()).AppendLine();
            foreach (var container in available.Select(c => c.Metadata)) {
                b.AppendFormat(" - {0}, {1}", container.Vendor, container.Model).AppendLine();
            }
            if(available.NotEmpty()) b.AppendLine();
            // A lazy query, evaluated once for the count and again for the loop.
            var values = PluginManager.getInstance().UsedInterfaces.Where(c => c.Metadata.HasRDM);
            b.Append("Used RDM Interfaces: ").Append(values.Count()).AppendLine();
            foreach (var port in values) {
                // Argument {3} comes first, so a disconnected interface is prefixed with "NOT
                // CONNECTED - ".
                b.AppendFormat(" - {3}{0}, {1}, {2}", port.Metadata.SerialNr, port.Metadata.Vendor, port.Metadata.Model, port.Available ? string.Empty : "NOT CONNECTED - ").AppendLine();
            }
            b.AppendLine();
            return b.ToString();
        }

        /// <summary>
        /// Makes one DiscoverDevices call per interface and port, one after another on the calling
        /// thread: two RDM interfaces with two output ports each give four calls and four report
        /// blocks.
        /// </summary>
        private string doDiscovery() {
            StringBuilder b = new StringBuilder();
            var devices = PluginManager.getInstance().UsedInterfaces.Where(c => c.Metadata.HasRDM);
            // Used interfaces are filtered by RDM support, so this message also appears when
            // interfaces are in use but none of them support RDM.
            if (devices.Empty()) b.AppendLine("No configured RDM Interface found!");
            else{
                foreach (var container in devices) {
                    foreach (var port in container.Metadata.OutputPorts) {
                        b.AppendLine("Doing Discovery: " + container.Metadata.ToDisplayString()+", Port: "+port);
                        var disco = PluginManager.getInstance().DiscoverDevices(container.Metadata.InterfaceID, port, true);
                        if (disco.Empty()) b.AppendLine("Nothing found!");
                        else {
                            // Each found device is printed through its string form.
                            b.AppendLine(disco.Count + " Devices found:");
                            foreach (var device in disco) {
                                b.AppendLine("-- "+device);
                            }
                        }
                        b.AppendLine();
                    }
                }
            }
            b.AppendLine();
            return b.ToString();
        }
    }
}
