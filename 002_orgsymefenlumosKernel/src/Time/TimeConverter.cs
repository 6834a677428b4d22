/*
 * Parses compact duration texts into milliseconds and formats milliseconds back, either as a clock
 * text or as the compact form the parser reads. The regex decides which texts are valid, and
 * checked arithmetic turns values too large for a long into a failed parse.
 */
using System;
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;

namespace org.symefen.lumos.Kernel.Time {
    /// <summary>
    /// Converts times in ms to and from texts like "3h10ms", "2m1s" or "200ms".
    /// </summary>
    public class TimeConverter {
        /// <summary>
        /// Units must come in the order h, m, s, ms, each at most once and with no spaces between
        /// them, in any letter case. (?=\d) rejects an empty text, and (?!s) keeps the m of "ms"
        /// from being read as minutes. Example: "2m1s" gives 120000 + 1000 = 121000.
        /// </summary>
        private static readonly Regex timeRegex = new Regex(@"^(?=\d)((?<h>\d+)h)?((?<m>\d+)m(?!s))?((?<s>\d+)s)?((?<ms>\d+)ms)?$",
            RegexOptions.ExplicitCapture | RegexOptions.IgnoreCase);

        /// <summary>
        /// Matches the texts TryParseString accepts.
        /// </summary>
        public Regex TimeRegex {
            get { return timeRegex; }
        }

        public bool TryParseString(string text, out long ms) {
            ms = 0;
            if (text == null) return false;
            // Whitespace around the text is trimmed before matching.
            Match m = timeRegex.Match(text.Trim());
            if (!m.Success) return false;
            try {
                checked {
                    // Overflow in the sum, or in long.Parse for a very long digit run, throws
                    // OverflowException, which becomes a false result.
                    ms = group(m, "h") * 3600000L + group(m, "m") * 60000L + group(m, "s") * 1000L + group(m, "ms");
                }
                return true;
            } catch (OverflowException) {
                return false;
            }
        }

        private static long group(Match m, string name) {
            return m.Groups[name].Success ? long.Parse(m.Groups[name].Value, CultureInfo.InvariantCulture) : 0;
        }

        /// <summary>
        /// "h:mm:ss.fff", e.g. "1:02:03.400".
        /// </summary>
        public string FormatTime(long ms) {
            TimeSpan t = TimeSpan.FromMilliseconds(ms);
            // Hours are not wrapped at 24: 90000000 ms gives "25:00:00.000".
            return string.Format(CultureInfo.InvariantCulture, "{0}:{1:00}:{2:00}.{3:000}", (long)t.TotalHours, t.Minutes, t.Seconds, t.Milliseconds);
        }

        /// <summary>
        /// With format "flat" the text TryParseString reads (e.g. "1h2m3s400ms"), otherwise as
        /// FormatTime(ms).
        /// </summary>
        public string FormatTime(long ms, string format) {
            if (!"flat".Equals(format, StringComparison.OrdinalIgnoreCase)) return FormatTime(ms);
            // Without this case, zero would give an empty text.
            if (ms == 0) return "0ms";
            TimeSpan t = TimeSpan.FromMilliseconds(ms);
            StringBuilder sb = new StringBuilder();
            // Units that are zero are left out, e.g. 3600010 gives "1h10ms", which TryParseString
            // reads back as 3600010.
            if ((long)t.TotalHours > 0) sb.Append((long)t.TotalHours).Append('h');
            if (t.Minutes > 0) sb.Append(t.Minutes).Append('m');
            if (t.Seconds > 0) sb.Append(t.Seconds).Append('s');
            if (t.Milliseconds > 0) sb.Append(t.Milliseconds).Append("ms");
            return sb.ToString();
        }
    }
}
