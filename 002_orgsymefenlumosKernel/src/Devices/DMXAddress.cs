/*
 * Holds one or more flat DMX addresses and converts them from and to text. TryFromString splits
 * the text into tokens, turns each token into one address or an inclusive range, and fails as a
 * whole if any token is bad. ToString writes every address back as "universe.channel", in a form
 * TryFromString reads again. A default instance has no array; Adresses, equality and hashing treat
 * it like an empty one.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using DMXLIB;

namespace org.symefen.lumos.Kernel.Devices
{
    /// <summary>
    /// One or more DMX addresses (a device may be patched several times). An address is a flat,
    /// 1-based channel over all universes: universe u, channel c is (u - 1) * 512 + c. Written as
    /// "u.c" or as the flat number; several addresses are separated by ',', ';' or blanks, "a-b"
    /// is a range.
    /// </summary>
    [Serializable]
    public struct DMXAddress
    {
        /// <summary>
        /// Null in a default instance (including the one TryFromString starts from), so read it
        /// through Adresses, never directly.
        /// </summary>
        private readonly int[] _addresses;

        public DMXAddress(params int[] addresses)
        {
            // Copies the caller's array, so changing that array later does not change this
            // address; null becomes empty.
            _addresses = (addresses ?? new int[0]).ToArray();
        }

        public IEnumerable<int> Adresses => _addresses ?? Enumerable.Empty<int>();

        public static DMXAddress FromInt(int address)
        {
            return new DMXAddress(address);
        }

        /// <summary>
        /// The first address (0 if there is none).
        /// </summary>
        public static implicit operator int(DMXAddress address)
        {
            // An empty or default address converts to 0, which no valid address can be, because
            // TryParseSingle rejects values below 1.
            return address.Adresses.FirstOrDefault();
        }

        public static DMXAddress FromString(string text)
        {
            DMXAddress a;
            if (!TryFromString(text, out a))
                throw new FormatException("No DMX address: " + text);
            return a;
        }

        public static bool TryFromString(string text, out DMXAddress address)
        {
            address = new DMXAddress();
            if (string.IsNullOrWhiteSpace(text)) return false;
            List<int> result = new List<int>();
            // Duplicates and order are kept: "5,3,5" gives 5, 3, 5.
            foreach (string token in text.Split(new[] { ',', ';', ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries))
            {
                // A range takes both ends: "3-5" gives 3, 4, 5. A leading minus such as "-3"
                // splits into an empty part, which fails to parse, so negative numbers are
                // refused.
                string[] range = token.Split('-');
                int from, to;
                if (range.Length == 1 && TryParseSingle(range[0], out from))
                    result.Add(from);
                else if (range.Length == 2 && TryParseSingle(range[0], out from) && TryParseSingle(range[1], out to) && from <= to)
                    result.AddRange(Enumerable.Range(from, to - from + 1));
                else
                    return false;
            }
            // Reached with no addresses when the text holds only separators, e.g. ",;".
            if (result.Count == 0) return false;
            address = new DMXAddress(result.ToArray());
            return true;
        }

        private static bool TryParseSingle(string text, out int address)
        {
            address = 0;
            string[] parts = text.Trim().Split('.');
            int universe, channel;
            if (parts.Length == 1)
                return int.TryParse(parts[0], NumberStyles.Integer, CultureInfo.InvariantCulture, out address) && address > 0;
            if (parts.Length != 2
                || !int.TryParse(parts[0], NumberStyles.Integer, CultureInfo.InvariantCulture, out universe)
                || !int.TryParse(parts[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out channel)
                || universe < 1 || channel < 1 || channel > LumosDMXConstants.UNIVERSE_SIZE)
                return false;
            // Example, if UNIVERSE_SIZE is 512: "2.1" gives (2 - 1) * 512 + 1 = 513.
            address = (universe - 1) * LumosDMXConstants.UNIVERSE_SIZE + channel;
            return true;
        }

        private static string ToUniverseChannel(int address)
        {
            // Inverse of TryParseSingle: with size 512, 513 gives universe 2, channel 1, and 512
            // gives universe 1, channel 512.
            int universe = (address - 1) / LumosDMXConstants.UNIVERSE_SIZE + 1;
            int channel = (address - 1) % LumosDMXConstants.UNIVERSE_SIZE + 1;
            return universe.ToString(CultureInfo.InvariantCulture) + "." + channel.ToString(CultureInfo.InvariantCulture);
        }

        public override bool Equals(object obj)
        {
            // Order matters: "1,2" and "2,1" are not equal.
            return obj is DMXAddress && Adresses.SequenceEqual(((DMXAddress)obj).Adresses);
        }

        public override int GetHashCode()
        {
            // Matches Equals: equal sequences give equal hashes, and every empty address hashes to
            // 17.
            return Adresses.Aggregate(17, (h, a) => h * 31 + a);
        }

        public override string ToString()
        {
            return string.Join(", ", Adresses.Select(ToUniverseChannel));
        }
    }
}
