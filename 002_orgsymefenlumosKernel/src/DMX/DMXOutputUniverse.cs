/*
 * Keeps a single merged DMX output universe, filled on a dedicated output thread that walks every
 * registered DMX register, then a separate baseline register, writing changed values into the
 * universe array, raising per-address and batch change events and handing the changes to the
 * plugin manager. A second thread drains DMX input messages queued by a plugin-manager event,
 * looks each input address up in a flattened in-to-out mapping and writes the value into a
 * dedicated register, which the output thread picks up on a later run. The registers list is both
 * the shared data and the monitor the output thread waits on: creating a register or clearing
 * Blocked pulses it. The mapping list is loaded from and saved to a module-specific project
 * resource, and every change to it rebuilds the flattened arrays under their own lock. initialize
 * must run before anything touches the baseline register or the monitor slots, and it starts both
 * threads only after setting them up.
 */
using org.symefen.lumos.Kernel.Devices;
using org.symefen.lumos.Kernel.DMX.Filter;
using org.symefen.lumos.Kernel.DMX.Input;
using org.symefen.lumos.Kernel.DMX.Register;
using org.symefen.lumos.Kernel.Input.v2;
using org.symefen.lumos.Kernel.Mixer;
using org.symefen.lumos.Kernel.Monitoring;
using org.symefen.lumos.Kernel.Naming;
using org.symefen.lumos.Kernel.Plugin;
using org.symefen.lumos.Kernel.Resource;
using org.symefen.lumos.Kernel.Run;
using org.symefen.lumos.Kernel.Settings;
using org.symefen.lumos.Kernel.Messaging;
using org.symefen.lumos.Kernel.Messaging.Message;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Linq;
using System.Text;
using System.Threading;
using LumosLIB.Tools;
using org.symefen.lumos.Kernel.Messaging.Producer;
using DMXLIB;
using System.Globalization;
using System.Collections.Concurrent;

namespace org.symefen.lumos.Kernel.DMX {
    public sealed class DMXOutputUniverse : AbstractManagerAndService, ILumosProjectManager, ILumosManager, IManager, ILumosService, IService, IMessageProducer, IConsoleMenuProvider, IHALOutputDestination {
        /// <summary>
        /// Names the module-specific resource that loadProject reads the in-to-out mapping from and
        /// saveProject writes it to.
        /// </summary>
        private static readonly LumosResourceMetadata MAPPING_RESOURCE = new LumosResourceMetadata("DMXIn_2_OutMapping.xml", ELumosResourceType.ModuleSpecific);

        /// <summary>
        /// Created eagerly and reached only through getInstance, because the constructor is
        /// private.
        /// </summary>
        private static readonly DMXOutputUniverse instance = new DMXOutputUniverse();

        /// <summary>
        /// Created through createRegisterNoAdd, so it is not in dmxRegisters; dmxValueRun processes
        /// it after all other registers and clears it every run, so a value written here reaches
        /// the universe only once.
        /// </summary>
        private IDMXRegister baseLine;
        /// <summary>
        /// Written by the input-mapping thread with the mapped input values; it sits in
        /// dmxRegisters, so the output loop merges it like any other register.
        /// </summary>
        private IDMXRegister in_2_out_mappingRegister;
        /// <summary>
        /// Passed to every DMXOutInputSink that syncronizeInputStuff creates.
        /// </summary>
        private IDMXRegister dmxOutSinkRegister;

        /// <summary>
        /// Exposed only through DMXFilters, which wraps it in a new synchronized read-only view on
        /// each call.
        /// </summary>
        private readonly List<IDMXOutputFilter> _dmxFilters = new List<IDMXOutputFilter>();
        
        /// <summary>
        /// Also the monitor for the output loop: every access locks it, and createRegister and the
        /// Blocked setter pulse it to wake a waiting dmxValueRun. New registers go in at index 0,
        /// so each run processes the newest register first.
        /// </summary>
        private readonly List<IDMXRegister> dmxRegisters = new List<IDMXRegister>();
        private readonly DMXUniverseArray dmxUniverse = new DMXUniverseArray();
        /// <summary>
        /// Lazily filled by getUiRegister, one register per name, so repeated calls with the same
        /// name share a register.
        /// </summary>
        private readonly Dictionary<string, IDMXRegister> uiRegisters = new Dictionary<string, IDMXRegister>();
        private readonly List<DMXIn_2_OutMapping> in_2_out_mapping = new List<DMXIn_2_OutMapping>();
        /// <summary>
        /// Addresses whose changes are logged by ProcessValues. The console commands edit it, so
        /// every access locks the set itself.
        /// </summary>
        private readonly HashSet<int> _logOutputAddresses = new HashSet<int>();
        /// <summary>
        /// Holds one sink per channel of each output universe, at index (universe - 1) *
        /// UNIVERSE_SIZE + (ch - 1). syncronizeInputStuff relies on this order to tell which sinks
        /// already exist.
        /// </summary>
        private readonly List<DMXOutInputSink> _dmxOutInputSinks = new List<DMXOutInputSink>();

        private bool _blocked = false;
        private bool _freezed = false;
        /// <summary>
        /// Read at initialize and updated by the settings handler; while true, every 100th output
        /// run sends the whole universe instead of only the changes.
        /// </summary>
        private bool _cyclicResend = false;
        private int _cyclicResendCounter = 0;

        /// <summary>
        /// Measures the time from the end of one output run to the end of the next; its first
        /// reading is 0 and is not recorded.
        /// </summary>
        private readonly Stopwatch _stopwatch = new Stopwatch();

        private MonitorSlot dmxValuesSetPerSecond;
        private MonitorSlot dmxValuesSetPerSecondNative;
        private MonitorSlot dmxValuesSet;
        private MonitorSlot distinctDmxValues;
        private MonitorSlot distinctDmxValuesPerRun;
        private MonitorSlot msBetweenCalls;

        /// <summary>
        /// Merged source metadata of the values touched in the current run, keyed by SourceID;
        /// cleared at the start of each run and sent with DMXValuesChanged.
        /// </summary>
        private readonly Dictionary<string, DMXSourceMetadata> changedSources = new Dictionary<string, DMXSourceMetadata>();

        public event LumosMessageEvent DMXValueChanged;
        public event LumosMessageEvent DMXValuesChanged;
        public event LumosMessageEvent FreezeChanged;

        /// <summary>
        /// Fed by the plugin-manager event handler and drained by the input-mapping thread, so the
        /// event source never waits on the mapping work.
        /// </summary>
        private readonly BlockingCollection<DMXValuesChangeMessage> _inMessages = new BlockingCollection<DMXValuesChangeMessage>();
        private readonly object _flattenedMappingLocker = new object();
        /// <summary>
        /// Indexed by input address, each entry holding the set of output addresses it feeds, or
        /// null when unmapped. Read and replaced only under _flattenedMappingLocker.
        /// </summary>
        private HashSet<int>[] _flattenedInOutMapping = new HashSet<int>[0];
        /// <summary>
        /// Indexed by output address; holds the highest mapping mode of any mapping that writes to
        /// that address.
        /// </summary>
        private EInMappingMode[] _reverseOutModeMapping = new EInMappingMode[0];

        private DMXOutputUniverse() { }

        public static DMXOutputUniverse getInstance() {
            return instance;
        }

        string IMessageProducer.ProducerID {
            get {
                return "DMXOutputUniverse";
            }
        }

        /// <summary>
        /// Builds a register without listing it, so the output loop never sees it unless processed
        /// separately, as the baseline is.
        /// </summary>
        private IDMXRegister createRegisterNoAdd(string name) {
            return new DMXRegister(name);
        }

        /// <summary>
        /// Inserts at the front under the list lock and pulses the monitor, so an output thread
        /// that is waiting because the list was empty wakes and runs.
        /// </summary>
        public IDMXRegister createRegister(string name) {
            lock (dmxRegisters) {
                IDMXRegister d = createRegisterNoAdd(name);
                dmxRegisters.Insert(0, d);
                Monitor.Pulse(dmxRegisters);
                return d;
            }
        }

        /// <summary>
        /// Returns false when the register is not in the list. The output loop calls it while
        /// already holding the lock, which works because Monitor locks are re-entrant.
        /// </summary>
        public bool destroyRegister(IDMXRegister register) {
            lock (dmxRegisters) {
                return dmxRegisters.Remove(register);
            }
        }

        /// <summary>
        /// Locks uiRegisters and then, inside createRegister, dmxRegisters; code that takes both
        /// locks must take them in this order.
        /// </summary>
        public IDMXRegister getUiRegister(string name) {
            lock (uiRegisters) {
                if (!uiRegisters.ContainsKey(name))
                    uiRegisters[name] = createRegister("ui-" + name);
                return uiRegisters[name];
            }

        }

        /// <summary>
        /// For each register, calls removeDMXValue with a second argument from 1 up to 15 and stops
        /// at the first call that returns false. The baseline then gets a zero for the address,
        /// which the next run applies and then clears. It needs initialize to have run, because
        /// baseLine is null before it.
        /// </summary>
        public void removeAllValues(int address) {
            lock (dmxRegisters) {
                foreach (IDMXRegister reg in dmxRegisters) {
                    for (int i = 1; i <= 15; i++) {
                        if (!reg.removeDMXValue(address, i)) {
                            break;
                        }
                    }
                }
                baseLine.setDMXValue(address, 0, 0, BaseLineSource.INSTANCE, true);
            }
        }

        public bool DMXOutputFreezed {
            get {
                return _freezed;
            }
            // Raises FreezeChanged only on a real change; dmxValueRun reads the flag once per run
            // and passes it to every register's process call.
            set {
                if (_freezed != value) {
                    _freezed = value;
                    if (FreezeChanged != null)
                        FreezeChanged(new GenericMessage("FreezeChanged", value));
                }
            }
        }

        public IEnumerable<DMXIn_2_OutMapping> In_2_Out_Mapping {
            // Returns a read-only wrapper over the live list, not a snapshot, so later setter
            // calls show through.
            get {
                return in_2_out_mapping.AsReadOnly();
            }
            // Replaces the whole list, with null meaning empty, then rebuilds the flattened lookup
            // arrays and marks the project dirty; loadProject also goes through this setter, so a
            // load leaves Dirty set.
            set {
                in_2_out_mapping.Clear();
                if (value != null)
                    in_2_out_mapping.AddRange(value);

                CreateFlattenedInOutMapping();

                Dirty = true;
            }
        }

        /// <summary>
        /// Set by the In_2_Out_Mapping setter and cleared only by saveProject.
        /// </summary>
        public bool Dirty {
            get;
            private set;
        }

        bool IHALOutputDestination.Blocked {
            get {
                return _blocked;
            }
            // Pulses only on a change from true to false, so an output thread waiting because
            // output was blocked rechecks and resumes; setting true needs no pulse because the
            // loop checks the flag before each run.
            set {
                if (_blocked != value) {
                    bool o = _blocked;
                    _blocked = value;
                    if (o && !_blocked) {
                        lock (dmxRegisters)
                            Monitor.Pulse(dmxRegisters);
                    }
                }
            }
        }

        public SynchronizedReadOnlyCollection<IDMXOutputFilter> DMXFilters {
            get {
                return new SynchronizedReadOnlyCollection<IDMXOutputFilter>(_dmxFilters, "DMXOutputUniverse.DMXFilters");
            }
        }

        public byte getDMXValue(int address) {
            return dmxUniverse.getDMXValue(address);
        }

        public byte[] getDMXValues() {
            return dmxUniverse.ToArray();
        }

        /// <summary>
        /// Divides values set per second by the distinct channels counted (held in universes); for
        /// example 5120 values over 512 channels gives 10.0. Returns NaN before initialize and 0
        /// when no channel was set.
        /// </summary>
        public double DMXFrameRate {
            get {
                if (!IsInitialized) return Double.NaN;
                int universes = (int)distinctDmxValues.ValueBackup;
                if (universes == 0) return 0;
                return Math.Round(dmxValuesSetPerSecond.ValueBackup / universes, 2);
            }
        }

        /// <summary>
        /// Same division, but using the native counter, which also counts values that matched the
        /// current output.
        /// </summary>
        public double DMXFrameRateNative {
            get {
                if (!IsInitialized) return Double.NaN;
                int universes = (int)distinctDmxValues.ValueBackup;
                if (universes == 0) return 0;
                return Math.Round(dmxValuesSetPerSecondNative.ValueBackup / universes, 2);
            }
        }

        /// <summary>
        /// Truncates the per-second counter to int; 0 before initialize.
        /// </summary>
        public int DMXValuesPerSecond {
            get {
                if (!IsInitialized) return 0;
                return (int)dmxValuesSetPerSecond.ValueBackup;
            }
        }

        /// <summary>
        /// One output cycle, called by the DMX_OUTPUT runnable. When the context allows blocking it
        /// waits on the list monitor while there are no registers or output is blocked; otherwise
        /// it returns at once in that state. It returns false only before initialize.
        /// </summary>
        private bool dmxValueRun(RunContext ctx) {
            if (!IsInitialized) return false;
            lock (dmxRegisters) {
                if (ctx.BlockAllowed) {
                    while (dmxRegisters.Count == 0 || ((IHALOutputDestination)this).Blocked) {
                        Monitor.Wait(dmxRegisters);
                    }
                } else if (dmxRegisters.Count == 0 || ((IHALOutputDestination)this).Blocked) {
                    return true;
                }
                // Per-run state is reset before any register is processed, so changed sources and
                // the per-run channel count describe only this run.
                changedSources.Clear();
                distinctDmxValuesPerRun.Reset();

                dmxUniverse.ResetChanged();
                bool freezed = DMXOutputFreezed;
                bool cd = false;

                // A disposed register is removed and the index stepped back, so the element that
                // moves into its slot is not skipped.
                for (int i = 0; i < dmxRegisters.Count; i++) {
                    IDMXRegister reg = dmxRegisters[i];
                    if (reg.IsDisposed) {
                        log.Debug("Robust code cleaning up Disposed Register.");
                        if (destroyRegister(reg)) {
                            i--;
                        }
                        continue;
                    }

                    // Each register's changed flag is OR-ed in, so one changed value anywhere
                    // triggers the batch event and the send.
                    if (reg.QueryProcessing)
                        cd |= ProcessValues(reg.process(freezed));
                }

                // Processed after all listed registers and cleared right away, so the baseline
                // acts as a one-shot write rather than a standing layer.
                if (baseLine.QueryProcessing) {
                    cd |= ProcessValues(baseLine.process(freezed));
                    baseLine.clearRegister();
                }

                // The counter only advances while cyclic resend is on, because && stops before the
                // increment; with it on, the 100th run sends everything and resets the counter to
                // 0.
                bool send_all_on_this_run = _cyclicResend && ++_cyclicResendCounter >= 100;
                // On a full-resend run only the full send happens, so the changes are not sent
                // twice; the batch event fires either way.
                if (cd) {
                    UniverseEnumeratorFactory enumerator_factory = dmxUniverse.GetEnumeratorFactory();
                    OnDMXValuesChanged(enumerator_factory.GetEnumerator(), changedSources.Values);
                    if (!send_all_on_this_run)
                        PluginManager.getInstance().SendDMXValues(enumerator_factory);
                }

                if (send_all_on_this_run) {
                    PluginManager.getInstance().SendAllDMXValues();
                    _cyclicResendCounter = 0;
                }

                // Skips recording when under one millisecond has passed, which also covers the
                // first run, where the stopwatch has never started.
                _stopwatch.Stop();
                if (_stopwatch.ElapsedMilliseconds > 0) {
                    msBetweenCalls.SetMonitoringValue(_stopwatch.ElapsedMilliseconds);
                }
                _stopwatch.Restart();
            }
            return true;
        }

        /// <summary>
        /// Applies one register's output to the universe and returns whether any address changed. A
        /// value equal to the current output counts only toward the native counter and is skipped.
        /// Others update the counters, are written with source, may be logged, and have their
        /// source metadata merged into changedSources by SourceID.
        /// </summary>
        private bool ProcessValues(IList<KeyValuePair<int, DMXValue>> values) {
            bool cd = false;

            for (int j = 0; j < values.Count; j++) {
                KeyValuePair<int, DMXValue> re = values[j];
                int address = re.Key;
                byte val = re.Value.Value;
                IValueSource source = re.Value.Source;

                //monitoring stuff:
                dmxValuesSetPerSecondNative.Increment();
                // Comparing first keeps unchanged values out of the counters and events.
                if (dmxUniverse.getDMXValue(address) == val) {
                    continue;
                }
                dmxValuesSet.Increment();
                dmxValuesSetPerSecond.Increment();
                distinctDmxValues.SetMonitoringValue(address);
                distinctDmxValuesPerRun.SetMonitoringValue(address);


                // The changed flag from the array decides both the logging and the per-address
                // event, and it alone makes the return value true.
                bool changed = dmxUniverse.setDMXValue(address, val, source, true);
                if (changed) {
                    lock (_logOutputAddresses) {
                        // The cheap Count check avoids the hash lookup when no logging is set.
                        if (_logOutputAddresses.Count > 0 && _logOutputAddresses.Contains(address)) {
                            log.Info("LOG: Setting DMX {0} = {1}", address, val);
                        }
                    }
                }

                // Looked up after the write, so the metadata reflects the source just stored.
                DMXSourceMetadata? meta = dmxUniverse.getSourceMetadata(address);
                if (meta != null && meta.Value.SourceID != null) {
                    DMXSourceMetadata map;
                    if (changedSources.TryGetValue(meta.Value.SourceID, out map))
                        map.Merge(meta.Value);
                    else
                        changedSources[meta.Value.SourceID] = meta.Value;
                }

                if (changed) {
                    OnDMXValueChanged(address, val, meta);
                    cd = true;
                }

            }

            return cd;
        }
        private void OnDMXValueChanged(int address, byte value, DMXSourceMetadata? meta) {
            if (DMXValueChanged != null)
                DMXValueChanged(new DMXValueChangeMessage(address, value, meta));
        }

        /// <summary>
        /// Drains the delta enumerator into parallel address and value arrays even when nobody
        /// subscribes, then raises one message with the merged source metadata.
        /// </summary>
        private void OnDMXValuesChanged(DeltaUniverseEnumerator enumerator, IEnumerable<DMXSourceMetadata> meta) {
            List<int> addresses = new List<int>();
            List<byte> values = new List<byte>();
            while (enumerator.MoveNext()) {
                addresses.Add(enumerator.Address);
                values.Add(enumerator.Value);
            }

            if (DMXValuesChanged != null)
                DMXValuesChanged(new DMXValuesChangeMessage(addresses.ToArray(), values.ToArray(), meta.ToArray()));
        }

        /// <summary>
        /// Registers with the other managers, reads the cyclic-resend setting (true by default),
        /// builds the baseline and the two internal registers and the monitor slots, and only after
        /// initializeManager starts the two threads. So the output loop never sees null monitor
        /// slots, and its register list is never empty.
        /// </summary>
        void IManager.initialize() {
            MessageManager.getInstance().registerMessageProducer(this);
            NamingManager.getInstance().registerMapping("DMXOutputUniverse", lookupUniverse);
            KernelRunManager.getInstance().registerConsoleMenuProvider(this);
            SYMEFENMixer.getInstance().registerHALOutputDestination(this);
            PluginManager.getInstance().DMXInValuesChanged += DMXOutputUniverse_DMXInValuesChanged;
            SettingsManager.getInstance().SettingChanged += this.DMXOutputUniverse_SettingChanged;
            // The default here matches the setting the handler below tracks by the same path.
            _cyclicResend = SettingsManager.getInstance().getSetting(ESettingsType.View, "RUN.CYCLIC_RESEND_UNIVERSE", true);

            // Unlisted, so the output loop must handle it on its own after the listed registers.
            this.baseLine = createRegisterNoAdd("BaseLineRegister");
            this.in_2_out_mappingRegister = createRegister("In-2-Out Mapping");
            this.dmxOutSinkRegister = createRegister("DMX-Out as Input");

            dmxValuesSetPerSecond = KernelMonitoringManager.getInstance().getMonitorSlot("DMX Universe", "DMX Values Set per Second", EMonitorSlotType.ResetCounter);
            dmxValuesSetPerSecond.TitleMessage = "DMX values per second processed: {0}";
            dmxValuesSetPerSecondNative = KernelMonitoringManager.getInstance().getMonitorSlot("DMX Universe", "DMX Values Set per Second (Native)", EMonitorSlotType.ResetCounter);
            dmxValuesSet = KernelMonitoringManager.getInstance().getMonitorSlot("DMX Universe", "DMX Values Set");
            distinctDmxValues = KernelMonitoringManager.getInstance().getMonitorSlot("DMX Universe", "DMX Channels Set per Second", EMonitorSlotType.CountCalls);
            distinctDmxValuesPerRun = KernelMonitoringManager.getInstance().getMonitorSlot("DMX Universe", "DMX Channels per Run", EMonitorSlotType.CountCallsReset);
            distinctDmxValuesPerRun.UseAverage = true;
            msBetweenCalls = KernelMonitoringManager.getInstance().getMonitorSlot("DMX Universe", "Time in ms between calls", EMonitorSlotType.CallFrequency);
            msBetweenCalls.UseAverage = true;

            // The output loop runs on a DMX_OUTPUT action; the input-mapping loop runs as a plain
            // thread action.
            ILumosRunable dmxOutputRunable = ThreadManager.getInstance().ProcessAction(dmxValueRun, EActionType.DMX_OUTPUT);
            dmxOutputRunable.Name = "DMXOutput";
            ILumosRunable dmxInThreadRunable = ThreadManager.getInstance().ProcessAction(ProcessInMessagesThreadRun, EActionType.THREAD, 50);
            dmxInThreadRunable.Name = "DMX-In-2-Out-Mapping";
            initializeManager();

            dmxOutputRunable.Start();
            dmxInThreadRunable.Start();
        }

        /// <summary>
        /// Reverses the registrations made in initialize, after shutdownManager.
        /// </summary>
        void IManager.shutdown() {
            shutdownManager();
            MessageManager.getInstance().deregisterMessageProducer(this);
            SYMEFENMixer.getInstance().deregisterHALOutputDestination(this);
            NamingManager.getInstance().deregisterMapping("DMXOutputUniverse");
            PluginManager.getInstance().DMXInValuesChanged -= DMXOutputUniverse_DMXInValuesChanged;
            SettingsManager.getInstance().SettingChanged -= this.DMXOutputUniverse_SettingChanged;
        }

        /// <summary>
        /// Builds a new list on each call.
        /// </summary>
        ReadOnlyCollection<Type> IManager.ManagerDependencies {
            get {
                List<Type> l = new List<Type>();
                l.Add(typeof(NamingManager));
                l.Add(typeof(KernelRunManager));
                l.Add(typeof(SYMEFENMixer));
                l.Add(typeof(KernelMonitoringManager));
                l.Add(typeof(ThreadManager));
                l.Add(typeof(SettingsManager));
                return l.AsReadOnly();
            }
        }

        /// <summary>
        /// Casts the new value to bool, so the setting must hold a boolean.
        /// </summary>
        private void DMXOutputUniverse_SettingChanged(object sender, SettingChangedEventArgs args) {
            if (args.SettingsPath == "RUN.CYCLIC_RESEND_UNIVERSE") {
                _cyclicResend = (bool)args.NewValue;
            }
        }

        /// <summary>
        /// Loads before containers.
        /// </summary>
        ELoadTime ILumosProjectManager.LoadTime {
            get {
                return ELoadTime.BEFORE_CONTAINERS;
            }
        }

        /// <summary>
        /// Empties the mapping and rebuilds the flattened arrays without setting Dirty.
        /// </summary>
        void ILumosProjectManager.closeProject(LumosIOContext context) {
            in_2_out_mapping.Clear();
            CreateFlattenedInOutMapping();
        }

        /// <summary>
        /// Leaves the current mapping untouched when the resource is absent. Pairs missing either
        /// In or Out are skipped, and MappingMode is set only when stored. The result goes through
        /// the In_2_Out_Mapping setter, which rebuilds the lookup arrays.
        /// </summary>
        void ILumosProjectManager.loadProject(LumosIOContext context, ELoadTime time) {
            if (!ResourceManager.getInstance().existsResource(EResourceType.ModuleSpecific, DMXOutputUniverse.MAPPING_RESOURCE))
                return;

            LumosResource res = ResourceManager.getInstance().loadResource(EResourceAccess.Default,
                                                                           EResourceType.ModuleSpecific, DMXOutputUniverse.MAPPING_RESOURCE);

            List<DMXIn_2_OutMapping> mapping = new List<DMXIn_2_OutMapping>();
            if (res.ManagedData != null) {
                foreach (ManagedTreeItem child in res.ManagedData.GetChildren("Pair").Where(c => c.hasValue<DMXAddress>("In") && c.hasValue<DMXAddress>("Out"))) {
                    DMXIn_2_OutMapping m = new DMXIn_2_OutMapping(child.getValue<DMXAddress>("In"), child.getValue<DMXAddress>("Out"));
                    if (child.hasValue<EInMappingMode>("MappingMode"))
                        m.MappingMode = child.getValue<EInMappingMode>("MappingMode");
                    mapping.Add(m);
                }
            }
            In_2_Out_Mapping = mapping;
        }
        /// <summary>
        /// Writes every mapping as a Pair with In, Out and MappingMode under one Mapping root,
        /// saves it as the module resource and clears Dirty.
        /// </summary>
        void ILumosProjectManager.saveProject(LumosIOContext context) {
            ManagedTreeItem root = new ManagedTreeItem("Mapping");
            foreach (DMXIn_2_OutMapping m in In_2_Out_Mapping) {
                ManagedTreeItem child = new ManagedTreeItem("Pair");
                child.setValue("In", m.In);
                child.setValue("Out", m.Out);
                child.setValue("MappingMode", m.MappingMode);

                root.AddChild(child);
            }
            LumosResource mapping = new LumosResource(DMXOutputUniverse.MAPPING_RESOURCE.Name, root);
            ResourceManager.getInstance().saveResource(EResourceType.ModuleSpecific, mapping);
            Dirty = false;
        }


        /// <summary>
        /// Sinks are synchronized before the base service starts.
        /// </summary>
        void IService.startService() {
            syncronizeInputStuff();

            base.startService();
        }
        void IService.stopService() {
            base.stopService();
        }

        ReadOnlyCollection<Type> IService.ServiceDependencies {
            get {
                List<Type> l = new List<Type>();
                return l.AsReadOnly();
            }
        }

        /// <summary>
        /// Fixes how many universes syncronizeInputStuff creates sinks for.
        /// </summary>
        private int OutputUniversesAvailable {
            get {
                return 2;
            }
        }

        /// <summary>
        /// Does nothing without an input manager. It creates and registers a sink for each channel
        /// index not yet in the list, so repeated calls keep existing sinks. The loop leaves i at
        /// the last index, 2 * UNIVERSE_SIZE - 1, so after i++ every sink at or above that count is
        /// unregistered and removed, from the end backwards.
        /// </summary>
        private void syncronizeInputStuff() {
            IInputManager im = InputManager.getInstance();
            if (im==null) return;

            int i = -1;
            for (int universe = 1; universe <= OutputUniversesAvailable; universe++) {
                for (int ch = 1; ch <= LumosDMXConstants.UNIVERSE_SIZE; ch++) {
                    i = (universe - 1) * LumosDMXConstants.UNIVERSE_SIZE + (ch - 1);
                    if (i < _dmxOutInputSinks.Count) {
                        //skip
                    } else {
                        DMXOutInputSink sink = new DMXOutInputSink(ch, universe, dmxOutSinkRegister, InputValueSource.INSTANCE);
                        _dmxOutInputSinks.Add(sink);
                        im.RegisterSink(sink);
                    }
                }
            }
            i++;
            for (int a = _dmxOutInputSinks.Count - 1; a >= i; a--) {
                DMXOutInputSink s = _dmxOutInputSinks[a];
                _dmxOutInputSinks.RemoveAt(a);
                im.UnregisterSink(s);
            }
        }

        //////Speed up DMXIn_2_OutMapping

        private void DMXOutputUniverse_DMXInValuesChanged(IMessage message) {
            // Runs on the event source's thread; only queues DMXValuesChangeMessage instances and
            // ignores any other message type.
            DMXValuesChangeMessage msg = message as DMXValuesChangeMessage;
            if (msg != null) {
                _inMessages.Add(msg);
            }
        }

        /// <summary>
        /// Waits for a first message, blocking or for up to 20 ms, then keeps draining with 2 ms
        /// waits until the queue stays empty. Each input address is looked up under the mapping
        /// lock, held only for the lookup; the register writes happen after it is released.
        /// </summary>
        private bool ProcessInMessagesThreadRun(RunContext ctx) {
            DMXValuesChangeMessage msg = null;
            if (ctx.BlockAllowed)
                msg = _inMessages.Take();
            else if (!_inMessages.TryTake(out msg, 20))
                return true;

            while (msg != null) {
                for (int i = 0; i < msg.DMXAddresses.Length; i++) {
                    int sourceAddress = msg.DMXAddresses[i];

                    HashSet<int> outMappings;
                    lock (_flattenedMappingLocker) {
                        // An empty mapping ends the work on this message; the loop still moves on
                        // to the next queued message.
                        if (_flattenedInOutMapping.Length == 0) {
                            break;
                        }
                        // Addresses beyond the array, or with no entry, have no outputs and are
                        // skipped.
                        if (sourceAddress >= _flattenedInOutMapping.Length || (outMappings = _flattenedInOutMapping[sourceAddress]) == null)
                            continue;
                    }

                    byte inValue = msg.DMXValues[i];
                    foreach (int dest in outMappings) {
                        in_2_out_mappingRegister.setDMXValue(dest, inValue, In2OutMappingSource.INSTANCE);
                    }
                }
                if (!_inMessages.TryTake(out msg, 2)) {
                    break;
                }
            }

            return true;
        }

        /// <summary>
        /// Rebuilds both arrays from scratch under the lock, from every mapping's flattened pairs.
        /// Sets from different mappings with the same input address are merged, and each output
        /// keeps the highest mapping mode of any mapping targeting it.
        /// </summary>
        private void CreateFlattenedInOutMapping() {
            lock (_flattenedMappingLocker) {
                _flattenedInOutMapping = new HashSet<int>[0];
                _reverseOutModeMapping = new EInMappingMode[0];

                foreach (DMXIn_2_OutMapping map in In_2_Out_Mapping) {
                    foreach (KeyValuePair<int, HashSet<int>> kvp in map.MappingFlattend) {
                        int sourceAddress = kvp.Key;
                        HashSet<int> destAddresses;
                        int fullSize = _flattenedInOutMapping.Length;
                        if (sourceAddress >= fullSize) {
                            // Grows only when the address does not fit, so the array length is
                            // always greater than any stored address.
                            Array.Resize(ref _flattenedInOutMapping, CalculateSize(fullSize, sourceAddress));
                        }
                        destAddresses = _flattenedInOutMapping[sourceAddress];
                        if (destAddresses != null)
                            destAddresses.AddRange(kvp.Value);
                        else
                            destAddresses = _flattenedInOutMapping[sourceAddress] = kvp.Value;

                        foreach (int destinationAdress in kvp.Value) {
                            fullSize = _reverseOutModeMapping.Length;
                            if (destinationAdress >= fullSize) {
                                Array.Resize(ref _reverseOutModeMapping, CalculateSize(fullSize, destinationAdress));
                            }
                            if (_reverseOutModeMapping[destinationAdress] < map.MappingMode)
                                _reverseOutModeMapping[destinationAdress] = map.MappingMode;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Returns a size strictly larger than requiredSize by doubling from the current size, or
        /// from 16 when empty. Example: current 0 and required 40 gives 16, 32, then 64. A required
        /// size of 2^30 - 1 or more, or a current size already at int.MaxValue, yields
        /// int.MaxValue.
        /// </summary>
        private int CalculateSize(int currentSize, int requiredSize) {
            if (currentSize == int.MaxValue)
                return currentSize;
            int newSize = currentSize > 0 ? currentSize * 2 : 16;
            if (requiredSize < (1 << 30) - 1) {
                while (newSize <= requiredSize)
                    newSize *= 2;
            } else {
                newSize = int.MaxValue;
            }
            return newSize;
        }

        #region Name Lookup (For Monitoring)
        /// <summary>
        /// Resolves naming paths under DMXOutputUniverse. No further part returns the whole
        /// universe array; "in-2-out-mapping" returns the mapping array; "source" returns all
        /// sources, or the source of a numeric address. Any other part is parsed as an address and
        /// returns its value, or 0 when it does not parse. An unparsable address after "source"
        /// returns null.
        /// </summary>
        private object lookupUniverse(string[] parts, int pointer) {
            if (parts.Length == pointer) {
                return dmxUniverse.ToArray();
            } else if (parts[pointer].EqualsIgnoreCase("in-2-out-mapping", true)) {
                return in_2_out_mapping.ToArray();
            } else if (parts[pointer].EqualsIgnoreCase("source", true)) {
                if (parts.Length == pointer + 1) {
                    return dmxUniverse.GetSources();
                } else {
                    try {
                        int i_address = Convert.ToInt32(parts[pointer + 1]);
                        return dmxUniverse.getDMXSource(i_address);
                    } catch (FormatException) { } catch (OverflowException) { }
                }
            } else {
                try {
                    int i_address = Convert.ToInt32(parts[pointer]);
                    return getDMXValue(i_address);
                } catch (FormatException) {
                    return 0;
                } catch (OverflowException) {
                    return 0;
                }
            }
            return null;
        }
        #endregion

        string IConsoleMenuProvider.MenuDescriptor {
            get {
                return "DMX Output";
            }
        }

        /// <summary>
        /// Fixes this menu's place in the console.
        /// </summary>
        int IConsoleMenuProvider.SortIndex { get { return 9; } }

        string IConsoleMenuProvider.Menu {
            get {
                return Environment.NewLine
                        + "status: Prints the overall status." + Environment.NewLine
                        + "setlog [n]: Enables logging of changes to a DMX Channel to the console." + Environment.NewLine
                        + "removelog [n]: Disables logging of changes to a DMX Channel to the console." + Environment.NewLine
                        + "clearlog: Clears all DMX Channel logging." + Environment.NewLine
                        + "exit: Return to the main menu." + Environment.NewLine
                        + "help: Prints this help." + Environment.NewLine
                        + Environment.NewLine;
            }
        }

        string IConsoleMenuProvider.getPwd(string sessionID) {
            return ((IConsoleMenuProvider)this).MenuDescriptor;
        }

        /// <summary>
        /// Assumes inputParts has at least one element. "exit" returns null; setlog and removelog
        /// take the address from the second part, which is null when absent. A failed parse, "help"
        /// or an unknown command falls through to the menu text.
        /// </summary>
        string IConsoleMenuProvider.handleInput(string[] inputParts, string sessionID) {
            switch (inputParts[0].ToLowerInvariant()) {
                case "status":
                    return printStatus();
                case "exit":
                    return null;
                case "setlog":
                    DMXAddress addSet;
                    if (DMXAddress.TryFromString(inputParts.ElementAtOrDefault(1), out addSet)) {
                        lock (_logOutputAddresses)
                            _logOutputAddresses.AddRange(addSet.Adresses);
                        return "Address " + addSet + " added." + Environment.NewLine + Environment.NewLine;
                    }
                    break;
                case "removelog":
                    DMXAddress addUnset;
                    if (DMXAddress.TryFromString(inputParts.ElementAtOrDefault(1), out addUnset)) {
                        lock (_logOutputAddresses)
                            _logOutputAddresses.ExceptWith(addUnset.Adresses);
                        return "Address " + addUnset + " removed." + Environment.NewLine + Environment.NewLine;
                    }
                    break;
                case "clearlog":
                    lock (_logOutputAddresses)
                        _logOutputAddresses.Clear();
                    return "Cleared." + Environment.NewLine + Environment.NewLine;
                case "help":
                    break;
                default:
                    break;
            }
            return ((IConsoleMenuProvider)this).Menu;
        }

        /// <summary>
        /// Formats every number with the invariant culture, so the output does not depend on the
        /// machine locale.
        /// </summary>
        private string printStatus() {
            StringBuilder b = new StringBuilder(512).AppendLine();
            CultureInfo cu = CultureInfo.InvariantCulture;
            b.Append("DMX-Values Set: ").Append(LumosTools.FormatDecimal(dmxValuesSet.Value, cu)).AppendLine();
            b.Append("DMX-Values Set per Second: ").Append(LumosTools.FormatDecimal(dmxValuesSetPerSecond.ValueBackup, cu)).AppendLine();
            b.Append("DMX-Channels Set per Second: ").AppendFormat(cu, "{0}", distinctDmxValues.ValueBackup).AppendLine();
            b.Append("DMX-Channels Set per Run: ").AppendFormat(cu, "{0}", distinctDmxValuesPerRun.ValueBackup).AppendLine();
            b.Append("DMX Frame Rate: ").AppendFormat(cu, "{0}", DMXFrameRate).AppendLine();
            b.Append("DMX Frame Rate (Native): ").AppendFormat(cu, "{0}", DMXFrameRateNative).AppendLine();
            b.Append("Time in ms between calls: ").AppendFormat(cu, "{0}", msBetweenCalls.Value).AppendLine();
            return b.AppendLine().ToString();
        }

    }
}
