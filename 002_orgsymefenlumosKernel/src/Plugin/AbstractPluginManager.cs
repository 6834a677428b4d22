using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using DMXLIB;
using org.symefen.lumos.Kernel.Devices;
using org.symefen.lumos.Kernel.DMX.Filter;
using org.symefen.lumos.Kernel.Input.v2;
using org.symefen.lumos.Kernel.Resource;
using org.symefen.lumos.Kernel.Run;
using org.symefen.lumos.Kernel.Settings;

namespace org.symefen.lumos.Kernel.Plugin {
    /// <summary>
    /// Hosts the DMX interface plugins: the interface factories found by the assembly scan, the
    /// interfaces in use (the interface table, kept in the application settings), sending the DMX
    /// output to their output ports and taking their input into the DMX-In universe.
    /// </summary>
    public abstract class AbstractPluginManager : AbstractManagerAndService {
        private const string INTERFACES_SETTING = "DMX.INTERFACES";
        private readonly List<IDMXInterfaceFactory> factories = new List<IDMXInterfaceFactory>();
        private readonly List<DMXInterfaceMetadataContainer> usedInterfaces = new List<DMXInterfaceMetadataContainer>();
        private byte[] fullInUniverse;

        public event EventHandler<DMXInterfaceEnabledChangedEventArgs> DMXInterfaceEnabledChanged;

        protected abstract IResourceManager ResourceManager { get; }
        protected abstract IGUIInputManager InputManager { get; }
        protected abstract ISettingsManager SettingsManager { get; }
        /// <summary>
        /// The whole DMX output, one byte per channel.
        /// </summary>
        protected abstract byte[] FullOutUniverse { get; }

        /// <summary>
        /// The whole DMX input of all interfaces, one byte per channel.
        /// </summary>
        public byte[] FullInUniverse {
            get {
                if (fullInUniverse == null) fullInUniverse = new byte[FullOutUniverse.Length];
                return fullInUniverse;
            }
        }

        /// <summary>
        /// Called for each new interface factory before it is initialized.
        /// </summary>
        protected virtual void AddInterfaceFactoryHook(IDMXInterfaceFactory factory) {
            log.Debug("DMX Interface Factory {0} added.", factory.VendorID);
        }

        /// <summary>
        /// Called when DMX input arrived; inaddress is the index of the first value in FullInUniverse.
        /// </summary>
        protected virtual void OnDMXInChanged(int inaddress, byte[] values) {
        }

        /// <summary>
        /// Creates and initializes an interface factory type found by the assembly scan.
        /// </summary>
        protected void initializeInterfaceFactory(Type t) {
            if (!t.IsClass || t.IsAbstract || !typeof(IDMXInterfaceFactory).IsAssignableFrom(t) || t.GetConstructor(Type.EmptyTypes) == null) return;
            IDMXInterfaceFactory factory = (IDMXInterfaceFactory)Activator.CreateInstance(t);
            AddInterfaceFactoryHook(factory);
            factory.initialize();
            lock (factories) factories.Add(factory);
            log.Debug("Successfully registered IDMXInterfaceFactory: {0}", t.Name);
        }

        /// <summary>
        /// Puts the interfaces of the interface table into use (also those not connected now) and
        /// opens the enabled ones.
        /// </summary>
        protected void loadOfflineInterfaces() {
            string[] ids = SettingsManager.getUnregisteredSetting(ESettingsType.APPLICATION, INTERFACES_SETTING, new string[0]);
            foreach (string id in ids) {
                DMXInterfaceMetadataContainer c = findInterface(id);
                if (c == null) {
                    log.Warn("DMX Interface {0} of the interface table is not supported by any DMX plugin.", id);
                    continue;
                }
                lock (usedInterfaces) usedInterfaces.Add(c);
                if (GetEnabled(id)) open(c);
            }
        }

        /// <summary>
        /// All interfaces the factories know, connected ones first.
        /// </summary>
        public IEnumerable<DMXInterfaceMetadataContainer> AvailableInterfaces {
            get {
                List<DMXInterfaceMetadataContainer> result = new List<DMXInterfaceMetadataContainer>();
                lock (factories) {
                    foreach (IDMXInterfaceFactory f in factories)
                        result.AddRange(f.Interfaces.Select(m => new DMXInterfaceMetadataContainer(m, f, true)));
                    foreach (IDMXInterfaceFactory f in factories)
                        result.AddRange(f.SupportedInterfaces.Where(m => !result.Any(c => c.Metadata.InterfaceID == m.InterfaceID))
                            .Select(m => new DMXInterfaceMetadataContainer(m, f, false)));
                }
                return result;
            }
        }

        public ReadOnlyCollection<DMXInterfaceMetadataContainer> UsedInterfaces {
            get { lock (usedInterfaces) return usedInterfaces.ToList().AsReadOnly(); }
        }

        private DMXInterfaceMetadataContainer findInterface(string interfaceID) {
            return AvailableInterfaces.FirstOrDefault(c => c.Metadata.InterfaceID == interfaceID);
        }

        private DMXInterfaceMetadataContainer usedInterface(string interfaceID) {
            lock (usedInterfaces) return usedInterfaces.FirstOrDefault(c => c.Metadata.InterfaceID == interfaceID);
        }

        public bool GetEnabled(string interfaceID) {
            return interfaceID != null && SettingsManager.getUnregisteredSetting(ESettingsType.APPLICATION, key(interfaceID, "ENABLED"), false);
        }

        /// <summary>
        /// Enables an interface (putting it into the interface table first) or disables it.
        /// </summary>
        public void SetEnabled(string interfaceID, bool enabled) {
            DMXInterfaceMetadataContainer c = usedInterface(interfaceID);
            if (c == null && enabled) {
                c = findInterface(interfaceID);
                if (c == null) throw new ArgumentException("Unknown DMX Interface: " + interfaceID);
                lock (usedInterfaces) usedInterfaces.Add(c);
                SettingsManager.setUnregisteredSetting(ESettingsType.APPLICATION, INTERFACES_SETTING,
                    UsedInterfaces.Select(u => u.Metadata.InterfaceID).ToArray());
            }
            if (c == null || GetEnabled(interfaceID) == enabled) return;
            SettingsManager.setUnregisteredSetting(ESettingsType.APPLICATION, key(interfaceID, "ENABLED"), enabled);
            if (enabled) open(c);
            else close(c);
            DMXInterfaceEnabledChanged?.Invoke(this, new DMXInterfaceEnabledChangedEventArgs(DMXInterfaceEnabledChangedEventArgs.EType.System, c.Metadata, null, enabled));
        }

        public bool GetOutputState(string interfaceID, int port) {
            return SettingsManager.getUnregisteredSetting(ESettingsType.APPLICATION, key(interfaceID, "OUT." + port + ".ENABLED"), true);
        }

        public void SetOutputState(string interfaceID, int port, bool enabled) {
            setPortState(interfaceID, port, "OUT.", DMXInterfaceEnabledChangedEventArgs.EType.OUT, enabled);
        }

        public bool GetInputState(string interfaceID, int port) {
            return SettingsManager.getUnregisteredSetting(ESettingsType.APPLICATION, key(interfaceID, "IN." + port + ".ENABLED"), true);
        }

        public void SetInputState(string interfaceID, int port, bool enabled) {
            setPortState(interfaceID, port, "IN.", DMXInterfaceEnabledChangedEventArgs.EType.IN, enabled);
        }

        private void setPortState(string interfaceID, int port, string direction, DMXInterfaceEnabledChangedEventArgs.EType type, bool enabled) {
            DMXInterfaceMetadataContainer c = usedInterface(interfaceID);
            if (c == null) return;
            SettingsManager.setUnregisteredSetting(ESettingsType.APPLICATION, key(interfaceID, direction + port + ".ENABLED"), enabled);
            DMXInterfaceEnabledChanged?.Invoke(this, new DMXInterfaceEnabledChangedEventArgs(type, c.Metadata, port, enabled));
        }

        /// <summary>
        /// The first DMX channel (1-based) of the universe an output port sends; port n defaults
        /// to universe n + 1.
        /// </summary>
        public DMXAddress GetDMXOutAddress(string interfaceID, int port) {
            return DMXAddress.FromInt(portAddress(interfaceID, port, "OUT."));
        }

        public DMXAddress GetDMXInAddress(string interfaceID, int port) {
            return DMXAddress.FromInt(portAddress(interfaceID, port, "IN."));
        }

        private int portAddress(string interfaceID, int port, string direction) {
            return SettingsManager.getUnregisteredSetting(ESettingsType.APPLICATION, key(interfaceID, direction + port + ".ADDRESS"),
                1 + port * LumosDMXConstants.UNIVERSE_SIZE);
        }

        private static string key(string interfaceID, string name) {
            return "DMX.INTERFACE." + interfaceID + "." + name;
        }

        private void open(DMXInterfaceMetadataContainer c) {
            if (c.Interface != null || !c.Available) return;
            try {
                IDMXInterface i = c.Factory.CreateInterface(c.Metadata);
                i.DMXInChanged += (sender, args) => dmxIn(c, args);
                c.Interface = i;
                log.Info("DMX Interface {0} opened.", c);
            } catch (Exception e) {
                log.Error("Unable to open DMX Interface {0}: {1}", e, c, e.Message);
            }
        }

        private void close(DMXInterfaceMetadataContainer c) {
            IDMXInterface i = c.Interface;
            c.Interface = null;
            if (i == null) return;
            try {
                i.Dispose();
            } catch (Exception e) {
                log.Error("Error when closing DMX Interface {0}: {1}", e, c, e.Message);
            }
        }

        /// <summary>
        /// The open interfaces with their enabled output ports and the index of their first channel
        /// in the universe.
        /// </summary>
        private IEnumerable<Tuple<DMXInterfaceMetadataContainer, int, int>> outputPorts() {
            return UsedInterfaces.Where(c => c.Interface != null && GetEnabled(c.Metadata.InterfaceID))
                .SelectMany(c => c.Metadata.OutputPorts.Where(p => GetOutputState(c.Metadata.InterfaceID, p))
                    .Select(p => Tuple.Create(c, p, portAddress(c.Metadata.InterfaceID, p, "OUT.") - 1)));
        }

        /// <summary>
        /// Sends the changed DMX values to the output ports whose universe holds them.
        /// </summary>
        public void SendDMXValues(UniverseEnumeratorFactory factory) {
            foreach (var port in outputPorts()) {
                if (port.Item1.Interface.SendMode == ESendMode.FULL_UNIVERSE) {
                    sendUniverse(port, FullOutUniverse);
                    continue;
                }
                DeltaUniverseEnumerator e = factory.GetEnumerator();
                int count = 0;
                while (e.MoveNext()) {
                    int offset = e.Address - port.Item3;
                    if (offset < 0 || offset >= LumosDMXConstants.UNIVERSE_SIZE) continue;
                    send(port.Item1, () => port.Item1.Interface.SendDMX(port.Item2, offset, e.Value));
                    count++;
                }
                if (count > 0) port.Item1.AddPortUsage(port.Item2, count);
            }
        }

        /// <summary>
        /// Sends the whole universe of every output port.
        /// </summary>
        public void SendAllDMXValues() {
            byte[] all = FullOutUniverse;
            foreach (var port in outputPorts())
                sendUniverse(port, all);
        }

        private void sendUniverse(Tuple<DMXInterfaceMetadataContainer, int, int> port, byte[] all) {
            if (port.Item3 < 0 || port.Item3 >= all.Length) return;
            byte[] values = new byte[Math.Min(LumosDMXConstants.UNIVERSE_SIZE, all.Length - port.Item3)];
            Array.Copy(all, port.Item3, values, 0, values.Length);
            send(port.Item1, () => port.Item1.Interface.SendDMX(port.Item2, 0, values));
            port.Item1.AddPortUsage(port.Item2, values.Length);
        }

        private void send(DMXInterfaceMetadataContainer c, Action action) {
            try {
                action();
            } catch (Exception e) {
                log.Error("Error when sending DMX to Interface {0}: {1}", e, c, e.Message);
            }
        }

        /// <summary>
        /// Sets a DMX input value as if an interface had received it (channel is 1-based).
        /// </summary>
        public void SetDMXInValue(int channel, byte value, object source) {
            if (channel < 1 || channel > FullInUniverse.Length) return;
            log.Debug("DMX-In {0} = {1} set by {2}", channel, value, source);
            FullInUniverse[channel - 1] = value;
            OnDMXInChanged(channel - 1, new[] { value });
        }

        private void dmxIn(DMXInterfaceMetadataContainer c, DMXInChangedEventArgs args) {
            string id = c.Metadata.InterfaceID;
            if (!GetEnabled(id) || !GetInputState(id, args.Port)) return;
            int start = portAddress(id, args.Port, "IN.") - 1 + args.Address;
            int length = Math.Min(args.Values.Length, Math.Min(LumosDMXConstants.UNIVERSE_SIZE - args.Address, FullInUniverse.Length - start));
            if (start < 0 || length <= 0) return;
            byte[] values = new byte[length];
            Array.Copy(args.Values, values, length);
            Array.Copy(values, 0, FullInUniverse, start, length);
            OnDMXInChanged(start, values);
        }

        /// <summary>
        /// Searches the RDM devices on a port of an open interface; with sync it waits for the
        /// result, else the search runs in the background and nothing is returned.
        /// </summary>
        public IList<string> DiscoverDevices(string interfaceID, int port, bool sync) {
            DMXInterfaceMetadataContainer c = usedInterface(interfaceID);
            if (c == null || c.Interface == null) return new List<string>();
            if (sync) return c.Interface.DiscoverDevices(port);
            System.Threading.ThreadPool.QueueUserWorkItem(o => c.Interface?.DiscoverDevices(port));
            return new List<string>();
        }

        /// <summary>
        /// Stops the service and closes the DMX interfaces.
        /// </summary>
        protected new void stopService() {
            base.stopService();
            shutdownInterfaces();
        }

        /// <summary>
        /// Closes the interfaces and disposes the factories.
        /// </summary>
        private void shutdownInterfaces() {
            foreach (DMXInterfaceMetadataContainer c in UsedInterfaces) close(c);
            lock (factories) {
                foreach (IDMXInterfaceFactory f in factories) {
                    try {
                        f.Dispose();
                    } catch (Exception e) {
                        log.Error("Error when disposing DMX Interface Factory {0}: {1}", e, f.VendorID, e.Message);
                    }
                }
                factories.Clear();
            }
        }
    }
}
