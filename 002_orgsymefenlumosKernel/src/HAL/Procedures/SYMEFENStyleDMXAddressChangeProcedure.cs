/*
 * Sends a DMX device its new address over its own output. It writes the device's channel number
 * within its universe as a high and a low byte, waits one second, writes the characters 'S', 'E'
 * and 'T' into three channels before them, waits two seconds, and then removes all five values. It
 * runs only on a DMXDevice with a single start address, and only when exactly one enabled,
 * available output port's universe covers that address. Reentry is blocked by the Executing flag,
 * and errors are logged rather than thrown.
 */
using System;
using System.Linq;
using System.Threading;
using System.Xml;
using DMXLIB;
using LumosLIB.Kernel.Log;
using LumosLIB.Tools;
using org.symefen.lumos.Kernel.Devices;
using org.symefen.lumos.Kernel.Plugin;

namespace org.symefen.lumos.Kernel.HAL.Procedures
{
    internal class SYMEFENStyleDMXAddressChangeProcedure : IHalProcedure
    {
        private static readonly ILumosLog log = LumosLogger.getInstance(typeof(SYMEFENStyleDMXAddressChangeProcedure));
        private readonly object executeLock = new object();


        public SYMEFENStyleDMXAddressChangeProcedure(string id, XmlNode node, IDevice parent)
        {
            if (node == null) throw new ArgumentNullException("node");
            if (parent == null) throw new ArgumentNullException("parent");
            // The display name is fixed here and never read from the node.
            Metadata = new ProcedureMetadata(id, "Set DMX Address", String.Empty, null, true);
            ParentDevice = parent;
            ParseXML(node);
        }

        #region IHalProcedure Members

        public string Name
        {
            get { return Metadata.Name; }
        }

        public string ID
        {
            get { return Metadata.ID; }
        }

        public ProcedureMetadata Metadata { get; private set; }

        public IDevice ParentDevice { get; private set; }

        public bool Executing { get; private set; }

        #endregion

        private void ParseXML(XmlNode node)
        {
        }

        #region IHalProcedure Members

        public void execute(ProcedureExecutionContext context)
        {
            lock (executeLock)
            {
                if (Executing)
                {
                    log.Warn("Unable to execute {0} Procedure: This Procedure is currently executing", Name);
                    return;
                }
                Executing = true;
            }
            try
            {

                var dev = ParentDevice as DMXDevice;
                // Returning inside the try still runs the outer finally, so Executing is reset on
                // every early exit.
                if (dev == null)
                {
                    log.Warn("Unable to execute {0} Procedure on non DMXDevice: {1}", Name, ParentDevice.Name);
                    return;
                }

                DMXAddress start = dev.DMXStartAddress;
                // A device patched to several start addresses has no single address to send, so it
                // is refused.
                if (!start.Adresses.Exactly(1))
                {
                    log.Warn("Unable to execute {0} Procedure on DMXDevice which is patched to more then one Address: {1}, {2}",
                             Name, dev.Name, start);
                    return;
                }
                int deviceAddress = start;

                var pl = PluginManager.getInstance();
                // Collects the start address of each enabled output port on an available, enabled
                // interface, keeps single-address ones, and keeps those whose range start to start
                // plus UNIVERSE_SIZE minus one contains the device address. The HashSet merges
                // ports that share a start, so they count as one universe.
                var universeCheck = pl.UsedInterfaces.Where(c => c.Available && pl.GetEnabled(c.Metadata.InterfaceID))
                                      .SelectMany(
                                                  c =>
                                                  c.Metadata.OutputPorts.Where(p => pl.GetOutputState(c.Metadata.InterfaceID, p))
                                                      .Select(p => pl.GetDMXOutAddress(c.Metadata.InterfaceID, p)).NotNull())
                                      .Where(c => c.Adresses.Exactly(1))
                                      .Where(c => deviceAddress.Between(c, c + LumosDMXConstants.UNIVERSE_SIZE - 1))
                                      .ToHashSet();
                // Zero matches means no universe covers the device, and more than one means the
                // target universe is ambiguous.
                if (universeCheck.Count != 1)
                {
                    log.Warn(
                             "Unable to execute {0} Procedure for Device {1} if there is != one Universe enabled for Address {3} in the DMX Interface Table: {2}",
                             Name, dev.Name,
                             universeCheck.Count == 0
                                 ? "No DMX Universe enabled"
                                 : "Universes: " + universeCheck.Implode(", "), start);
                    return;
                }
                // The zero-based offset of the universe: a port starting at address 513 gives a
                // base of 512.
                int universeBaseAddress = (int)universeCheck.Single() - 1;

                // The device's position within the universe, counted from 1. For example, a device
                // at 600 with base 512 gives 88.
                int lowEnd = (deviceAddress - universeBaseAddress) % LumosDMXConstants.UNIVERSE_SIZE;
                // A device on the universe's last channel gives a remainder of 0, which is turned
                // back into 512.
                if (lowEnd == 0) lowEnd = 512; // 1 - 512

                try
                {
                    // The high byte is lowEnd shifted right by 8, and the low byte follows at base
                    // plus 511. For example, 300 is sent as 1 and 44.
                    dev.DMXRegister.setDMXValue(universeBaseAddress + 510, (byte)(lowEnd >> 8), 2, context.Source,
                                                executeOnFreeze: context.ExecuteOnFreeze);
                    dev.DMXRegister.setDMXValue(universeBaseAddress + 511, (byte)lowEnd, 2, context.Source, executeOnFreeze: context.ExecuteOnFreeze);

                    // The address is written first and given a second on the output before the
                    // three characters follow.
                    Thread.Sleep(1000);

                    dev.DMXRegister.setDMXValue(universeBaseAddress + 507, (byte)'S', 2, context.Source, executeOnFreeze: context.ExecuteOnFreeze);
                    dev.DMXRegister.setDMXValue(universeBaseAddress + 508, (byte)'E', 2, context.Source, executeOnFreeze: context.ExecuteOnFreeze);
                    dev.DMXRegister.setDMXValue(universeBaseAddress + 509, (byte)'T', 2, context.Source, executeOnFreeze: context.ExecuteOnFreeze);
                    Thread.Sleep(2000);
                }
                finally
                {
                    // Removes all five channels even when a write or a sleep throws, so none of
                    // these values stays on the output.
                    for (int i = universeBaseAddress + 507; i <= universeBaseAddress + 511; i++)
                        dev.DMXRegister.removeDMXValue(i, 2);
                }
            }
            catch (Exception ex)
            {
                // Logged only: the caller, often a thread-pool work item, never sees the
                // exception.
                log.Error("Error when executing Procedure {0}: {1}", ex, Name, ex.Message);
            }
            finally
            {
                Executing = false;
            }
        }

        #endregion
    }
}
