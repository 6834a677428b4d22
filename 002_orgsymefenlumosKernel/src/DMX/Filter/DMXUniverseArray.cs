using System;
using System.Collections.Generic;
using System.Linq;
using DMXLIB;
using org.symefen.lumos.Kernel.Mixer;

namespace org.symefen.lumos.Kernel.DMX.Filter
{
    /// <summary>
    /// The DMX output over all universes: value and source of every channel (1-based address;
    /// index address - 1 in ToArray) and which channels changed since ResetChanged. It starts with
    /// two universes and grows by whole universes when a higher address is set.
    /// </summary>
    public class DMXUniverseArray
    {
        private const int INITIAL_UNIVERSES = 2;

        private readonly object _lock = new object();
        private byte[] _values = new byte[INITIAL_UNIVERSES * LumosDMXConstants.UNIVERSE_SIZE];
        private IValueSource[] _sources = new IValueSource[INITIAL_UNIVERSES * LumosDMXConstants.UNIVERSE_SIZE];
        private bool[] _changed = new bool[INITIAL_UNIVERSES * LumosDMXConstants.UNIVERSE_SIZE];

        public byte getDMXValue(int address)
        {
            lock (_lock)
            {
                int i = address - 1;
                return i >= 0 && i < _values.Length ? _values[i] : (byte)0;
            }
        }

        /// <summary>
        /// Stores value and source; returns true if the value changed, which marks the channel
        /// as changed when markChanged is set.
        /// </summary>
        public bool setDMXValue(int address, byte value, IValueSource source, bool markChanged)
        {
            int i = address - 1;
            if (i < 0) return false;
            lock (_lock)
            {
                if (i >= _values.Length)
                {
                    int size = (i / LumosDMXConstants.UNIVERSE_SIZE + 1) * LumosDMXConstants.UNIVERSE_SIZE;
                    Array.Resize(ref _values, size);
                    Array.Resize(ref _sources, size);
                    Array.Resize(ref _changed, size);
                }
                _sources[i] = source;
                if (_values[i] == value) return false;
                _values[i] = value;
                if (markChanged) _changed[i] = true;
                return true;
            }
        }

        public void ResetChanged()
        {
            lock (_lock)
            {
                Array.Clear(_changed, 0, _changed.Length);
            }
        }

        public byte[] ToArray()
        {
            lock (_lock)
            {
                return (byte[])_values.Clone();
            }
        }

        /// <summary>
        /// The changes since ResetChanged, fixed now, to be enumerated as often as needed.
        /// </summary>
        public UniverseEnumeratorFactory GetEnumeratorFactory()
        {
            lock (_lock)
            {
                List<int> indexes = new List<int>();
                List<byte> values = new List<byte>();
                for (int i = 0; i < _changed.Length; i++)
                {
                    if (!_changed[i]) continue;
                    indexes.Add(i);
                    values.Add(_values[i]);
                }
                return new UniverseEnumeratorFactory(indexes.ToArray(), values.ToArray());
            }
        }

        /// <summary>
        /// Who set the channel, or null if nobody did.
        /// </summary>
        public DMXSourceMetadata? getSourceMetadata(int address)
        {
            lock (_lock)
            {
                int i = address - 1;
                if (i < 0 || i >= _sources.Length || _sources[i] == null) return null;
                return new DMXSourceMetadata(_sources[i], address);
            }
        }

        public DMXSourceMetadata? getDMXSource(int address)
        {
            return getSourceMetadata(address);
        }

        /// <summary>
        /// Every source with the channels it set last.
        /// </summary>
        public DMXSourceMetadata[] GetSources()
        {
            lock (_lock)
            {
                Dictionary<string, List<int>> byId = new Dictionary<string, List<int>>();
                Dictionary<string, string> names = new Dictionary<string, string>();
                for (int i = 0; i < _sources.Length; i++)
                {
                    IValueSource s = _sources[i];
                    if (s == null || s.SourceID == null) continue;
                    List<int> list;
                    if (!byId.TryGetValue(s.SourceID, out list))
                    {
                        byId[s.SourceID] = list = new List<int>();
                        names[s.SourceID] = s.Name;
                    }
                    list.Add(i + 1);
                }
                return byId.Select(c => new DMXSourceMetadata(c.Key, names[c.Key], c.Value)).ToArray();
            }
        }
    }
}
