using System;
using System.Collections.Generic;
using System.Linq;
using org.symefen.lumos.Kernel.Mixer;

namespace org.symefen.lumos.Kernel.DMX.Filter
{
    /// <summary>
    /// Who set DMX channels: the source's ID and name and the channels (1-based addresses) it
    /// set. Merging adds the channels of another report of the same source.
    /// </summary>
    [Serializable]
    public struct DMXSourceMetadata
    {
        private readonly List<int> _addresses;

        public DMXSourceMetadata(IValueSource source, int address)
        {
            SourceID = source?.SourceID;
            SourceName = source?.Name;
            _addresses = new List<int> { address };
        }

        public string SourceID { get; }

        public string SourceName { get; }

        public IEnumerable<int> Addresses => _addresses ?? Enumerable.Empty<int>();

        public void Merge(DMXSourceMetadata other)
        {
            if (_addresses == null || other._addresses == null || ReferenceEquals(_addresses, other._addresses)) return;
            foreach (int a in other._addresses)
                if (!_addresses.Contains(a)) _addresses.Add(a);
        }

        internal DMXSourceMetadata(string id, string name, IEnumerable<int> addresses)
        {
            SourceID = id;
            SourceName = name;
            _addresses = addresses.ToList();
        }

        public override string ToString()
        {
            return (SourceName ?? SourceID) + ": " + string.Join(", ", Addresses);
        }
    }
}
