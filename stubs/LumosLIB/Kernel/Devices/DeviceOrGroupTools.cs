// Stand-in for the maker's shared library (LumosLIB): parses device and group number lists.
using System.Collections.Generic;
using System.Globalization;

namespace LumosLIB.Kernel.Devices
{
    public static class DeviceOrGroupTools
    {
        /// <summary>
        /// "1,3-5" gives 1, 3, 4, 5; "*" or an empty text gives none (meaning all); anything that
        /// is no number list gives null.
        /// </summary>
        public static uint[] GetDeviceOrGroupNumbers(string value)
        {
            if (value == null) return null;
            value = value.Trim();
            if (value.Length == 0 || value == "*") return new uint[0];
            var result = new List<uint>();
            foreach (string part in value.Split(',', ';', '+'))
            {
                string p = part.Trim();
                if (p.Length == 0) continue;
                int dash = p.IndexOf('-', 1);
                uint from, to;
                if (dash > 0)
                {
                    if (!uint.TryParse(p.Substring(0, dash).Trim(), NumberStyles.None, CultureInfo.InvariantCulture, out from)
                        || !uint.TryParse(p.Substring(dash + 1).Trim(), NumberStyles.None, CultureInfo.InvariantCulture, out to))
                        return null;
                    if (from > to)
                    {
                        uint t = from;
                        from = to;
                        to = t;
                    }
                    for (uint i = from; i <= to && i >= from; i++)
                        result.Add(i);
                }
                else
                {
                    if (!uint.TryParse(p, NumberStyles.None, CultureInfo.InvariantCulture, out from)) return null;
                    result.Add(from);
                }
            }
            return result.ToArray();
        }
    }
}
