using System;
using System.Collections.Generic;
using System.Linq;
using LumosLIB.Kernel.Log;
using org.symefen.lumos.Kernel.DMX.Filter;
using org.symefen.lumos.Kernel.Mixer;

namespace org.symefen.lumos.Kernel.DMX.Register
{
    /// <summary>
    /// The DMX values one user (a device, the console, the in-2-out mapping...) wants on the
    /// output, by 1-based address. Each address has up to 16 ports (KnownDMXRegisterPorts); the
    /// highest port holding a value decides the address, so e.g. the DEACTIVATED zero of a
    /// disabled device covers its DEFAULT values. Changed addresses wait until the output thread
    /// takes them with process. While the output is frozen only values set with setOnFreeze are
    /// handed out; the others wait for the thaw.
    /// </summary>
    public class DMXRegister : IDMXRegister
    {
        private static readonly ILumosLog log = LumosLogger.getInstance(typeof(DMXRegister));

        public const int PORTS = 16;

        private readonly object _lock = new object();
        private readonly Dictionary<int, DMXValue?[]> _values = new Dictionary<int, DMXValue?[]>();
        /// <summary>
        /// Addresses whose value changed since the last process, and whether the change may pass
        /// a frozen output.
        /// </summary>
        private readonly Dictionary<int, bool> _pending = new Dictionary<int, bool>();
        private int _suspendCount;

        public DMXRegister(string name)
        {
            Name = name;
        }

        public string Name { get; }

        public int Count
        {
            get { lock (_lock) return _values.Count; }
        }

        public IEnumerable<int> Addresses
        {
            get { lock (_lock) return _values.Keys.ToList(); }
        }

        public bool IsDisposed { get; private set; }

        public byte? getDMXValue(int address)
        {
            lock (_lock)
            {
                DMXValue? v = Effective(address);
                return v?.Value;
            }
        }

        public byte? getDMXValue(int address, int port)
        {
            if (port < 0 || port >= PORTS) return null;
            lock (_lock)
            {
                DMXValue?[] ports;
                return _values.TryGetValue(address, out ports) ? ports[port]?.Value : null;
            }
        }

        public bool setDMXValue(int address, byte value, IValueSource source)
        {
            return setDMXValue(address, value, KnownDMXRegisterPorts.DEFAULT, source);
        }

        public bool setDMXValue(int address, byte value, int port, IValueSource source, bool useFilter = true, bool executeOnFreeze = false)
        {
            if (IsDisposed || address < 1 || port < 0 || port >= PORTS) return false;
            if (useFilter)
            {
                foreach (IDMXOutputFilter filter in DMXOutputUniverse.getInstance().DMXFilters)
                    value = filter.filterDMXValue(address, value);
            }
            lock (_lock)
            {
                DMXValue?[] ports;
                if (!_values.TryGetValue(address, out ports))
                    _values[address] = ports = new DMXValue?[PORTS];
                DMXValue? before = Effective(address);
                ports[port] = new DMXValue(value, source);
                DMXValue? after = Effective(address);
                if (!before.HasValue || before.Value.Value != after.Value.Value || !ReferenceEquals(before.Value.Source, after.Value.Source))
                    MarkPending(address, executeOnFreeze);
                return true;
            }
        }

        public bool removeDMXValue(int address, int port)
        {
            if (port < 0 || port >= PORTS) return false;
            lock (_lock)
            {
                DMXValue?[] ports;
                if (!_values.TryGetValue(address, out ports) || ports[port] == null) return false;
                DMXValue? before = Effective(address);
                ports[port] = null;
                if (ports.All(c => c == null))
                {
                    // Nobody wants the address any more: the output keeps its last value.
                    _values.Remove(address);
                    _pending.Remove(address);
                    return true;
                }
                DMXValue? after = Effective(address);
                if (before.Value.Value != after.Value.Value || !ReferenceEquals(before.Value.Source, after.Value.Source))
                    MarkPending(address, true);
                return true;
            }
        }

        public void clearRegister()
        {
            lock (_lock)
            {
                _values.Clear();
                _pending.Clear();
            }
        }

        public void SuspendProcessing()
        {
            lock (_lock) _suspendCount++;
        }

        public void ResumeProcessing()
        {
            lock (_lock)
            {
                if (_suspendCount > 0) _suspendCount--;
            }
        }

        /// <summary>
        /// False while processing is suspended, so values set together go out together.
        /// </summary>
        public bool QueryProcessing
        {
            get { lock (_lock) return _suspendCount == 0 && !IsDisposed; }
        }

        /// <summary>
        /// Hands out the changed addresses with their deciding value and forgets them; while the
        /// output is frozen only the changes allowed to pass a freeze.
        /// </summary>
        public IList<KeyValuePair<int, DMXValue>> process(bool onlyProcessOnFreezed)
        {
            lock (_lock)
            {
                if (_pending.Count == 0) return new KeyValuePair<int, DMXValue>[0];
                List<KeyValuePair<int, DMXValue>> result = new List<KeyValuePair<int, DMXValue>>(_pending.Count);
                foreach (KeyValuePair<int, bool> p in _pending.ToList())
                {
                    if (onlyProcessOnFreezed && !p.Value) continue;
                    _pending.Remove(p.Key);
                    DMXValue? v = Effective(p.Key);
                    if (v.HasValue) result.Add(new KeyValuePair<int, DMXValue>(p.Key, v.Value));
                }
                return result;
            }
        }

        private DMXValue? Effective(int address)
        {
            DMXValue?[] ports;
            if (!_values.TryGetValue(address, out ports)) return null;
            for (int i = PORTS - 1; i >= 0; i--)
                if (ports[i].HasValue) return ports[i];
            return null;
        }

        private void MarkPending(int address, bool executeOnFreeze)
        {
            bool old;
            _pending[address] = executeOnFreeze || (_pending.TryGetValue(address, out old) && old);
        }

        public void Dispose()
        {
            if (IsDisposed) return;
            IsDisposed = true;
            lock (_lock)
            {
                _values.Clear();
                _pending.Clear();
            }
            log.Debug("Register {0} disposed", Name);
        }

        public override string ToString()
        {
            return "DMXRegister " + Name;
        }
    }
}
