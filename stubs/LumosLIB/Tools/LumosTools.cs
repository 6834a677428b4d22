// Stand-in for the maker's shared library (LumosLIB): general helpers and extension methods.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Xml;
using LumosLIB.Kernel;

namespace LumosLIB.Tools
{
    public static class LumosTools
    {
        public enum ERuleOfThreeBehavior
        {
            /// <summary>no limit, no rounding</summary>
            NONE,
            standart,
            /// <summary>result limited to the target range</summary>
            LIMIT,
            Limit,
            CLAMP,
            Clamp,
            /// <summary>limited to the target range and, being a limit, not reported</summary>
            ClipOk,
            /// <summary>result rounded to a whole number</summary>
            ROUND,
            /// <summary>a value outside the source range is logged (debug), not limited</summary>
            LOG_VALUES
        }

        public enum EToCollectionBehaviour
        {
            /// <summary>a List is handed back as it is, anything else is copied into one</summary>
            CopyIfRequired,
            /// <summary>always a new list</summary>
            AlwaysCopy,
            /// <summary>a read-only collection's content is copied, other lists are handed back</summary>
            ContentCopyRequiresReadOnly
        }

        public enum EStringBehavior
        {
            /// <summary>plain text of the value</summary>
            NORMAL,
            /// <summary>type name and value, collections with their content</summary>
            DEBUG
        }

        #region numbers

        public static T Limit<T>(this T value, T min, T max) where T : IComparable<T>
        {
            if (value.CompareTo(min) < 0) return min;
            if (value.CompareTo(max) > 0) return max;
            return value;
        }

        /// <summary>
        /// True if value lies between the bounds (inclusive, in either order).
        /// </summary>
        public static bool Between<T>(this T value, T bound1, T bound2) where T : IComparable<T>
        {
            if (bound1.CompareTo(bound2) > 0)
            {
                T t = bound1;
                bound1 = bound2;
                bound2 = t;
            }
            return value.CompareTo(bound1) >= 0 && value.CompareTo(bound2) <= 0;
        }

        /// <summary>
        /// Maps value from the range [min, max] onto [newMin, newMax].
        /// </summary>
        public static double RuleOfThree<T>(this T value, T max, T min, T newMax, T newMin = default(T), ERuleOfThreeBehavior behavior = ERuleOfThreeBehavior.NONE) where T : IConvertible
        {
            double v = value.ToDouble(CultureInfo.InvariantCulture);
            double mx = max.ToDouble(CultureInfo.InvariantCulture);
            double mn = min.ToDouble(CultureInfo.InvariantCulture);
            double nmx = newMax.ToDouble(CultureInfo.InvariantCulture);
            double nmn = newMin.ToDouble(CultureInfo.InvariantCulture);
            double result = mx == mn ? nmn : nmn + (v - mn) * (nmx - nmn) / (mx - mn);
            switch (behavior)
            {
                case ERuleOfThreeBehavior.LIMIT:
                case ERuleOfThreeBehavior.Limit:
                case ERuleOfThreeBehavior.CLAMP:
                case ERuleOfThreeBehavior.Clamp:
                case ERuleOfThreeBehavior.ClipOk:
                    result = result.Limit(Math.Min(nmn, nmx), Math.Max(nmn, nmx));
                    break;
                case ERuleOfThreeBehavior.ROUND:
                    result = Math.Round(result);
                    break;
                case ERuleOfThreeBehavior.LOG_VALUES:
                    if (!v.Between(mn, mx))
                        Debug.WriteLine(string.Format(CultureInfo.InvariantCulture, "RuleOfThree: {0} outside [{1}, {2}]", v, mn, mx));
                    break;
            }
            return result;
        }

        /// <summary>
        /// Modulo that is never negative: -1 mod 4 = 3.
        /// </summary>
        public static int Mod(this int value, int modulo)
        {
            int r = value % modulo;
            return r < 0 ? r + modulo : r;
        }

        public static double Mod(this double value, double modulo)
        {
            double r = value % modulo;
            return r < 0 ? r + modulo : r;
        }

        /// <summary>
        /// The value rounded to the nearest whole number.
        /// </summary>
        public static int ToInt(this double value)
        {
            return (int)Math.Round(value);
        }

        public static int GreatestCommonDivisor(int a, int b)
        {
            a = Math.Abs(a);
            b = Math.Abs(b);
            while (b != 0)
            {
                int t = a % b;
                a = b;
                b = t;
            }
            return a;
        }

        public static long ElapsedMicroSeconds(this Stopwatch watch)
        {
            return watch.ElapsedTicks * 1000000L / Stopwatch.Frequency;
        }

        #endregion

        #region conversion

        public static bool IsNumeric(this object value)
        {
            if (value == null) return false;
            if (value is byte || value is sbyte || value is short || value is ushort || value is int || value is uint
                || value is long || value is ulong || value is float || value is double || value is decimal)
                return true;
            double d;
            return value is string && TryParseDouble((string)value, out d);
        }

        private static bool TryParseDouble(string s, out double d)
        {
            return double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out d)
                   || double.TryParse(s, NumberStyles.Float, CultureInfo.CurrentCulture, out d);
        }

        public static bool TryConvertToDouble(this object value, out double result)
        {
            result = 0;
            if (value == null) return false;
            if (value is double) { result = (double)value; return true; }
            if (value is string) return TryParseDouble(((string)value).Trim(), out result);
            if (value is bool) { result = (bool)value ? 1 : 0; return true; }
            if (value is IConvertible && !(value is char) && !(value is DateTime))
            {
                try
                {
                    result = Convert.ToDouble(value, CultureInfo.InvariantCulture);
                    return true;
                }
                catch (Exception)
                {
                    return false;
                }
            }
            return TryParseDouble(value.ToString(), out result);
        }

        public static double? TryConvertToDouble(this object value)
        {
            double d;
            return TryConvertToDouble(value, out d) ? d : (double?)null;
        }

        /// <summary>
        /// The value as double (text parsed with provider, or invariant and current culture when
        /// it is null), or null.
        /// </summary>
        public static double? TryConvertToDouble(this object value, IFormatProvider provider)
        {
            double d;
            if (provider != null && value is string)
                return double.TryParse(((string)value).Trim(), NumberStyles.Float, provider, out d) ? d : (double?)null;
            return TryConvertToDouble(value, out d) ? d : (double?)null;
        }

        private static bool TryConvertToLong(object value, out long result)
        {
            result = 0;
            if (value == null) return false;
            if (value is string)
            {
                string s = ((string)value).Trim();
                if (long.TryParse(s, NumberStyles.Integer, CultureInfo.InvariantCulture, out result)) return true;
            }
            double d;
            if (!TryConvertToDouble(value, out d) || d != Math.Floor(d) || d < long.MinValue || d > long.MaxValue) return false;
            result = (long)d;
            return true;
        }

        public static bool TryConvertToInt32(this object value, out int result)
        {
            long l;
            result = 0;
            if (!TryConvertToLong(value, out l) || l < int.MinValue || l > int.MaxValue) return false;
            result = (int)l;
            return true;
        }

        public static int? TryConvertToInt32(this object value)
        {
            int i;
            return TryConvertToInt32(value, out i) ? i : (int?)null;
        }

        public static bool TryConvertToUInt32(this object value, out uint result)
        {
            long l;
            result = 0;
            if (!TryConvertToLong(value, out l) || l < 0 || l > uint.MaxValue) return false;
            result = (uint)l;
            return true;
        }

        public static uint? TryConvertToUInt32(this object value)
        {
            uint i;
            return TryConvertToUInt32(value, out i) ? i : (uint?)null;
        }

        public static bool TryConvertToUInt64(this object value, out ulong result)
        {
            result = 0;
            if (value is ulong) { result = (ulong)value; return true; }
            if (value is string && ulong.TryParse(((string)value).Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out result)) return true;
            long l;
            if (!TryConvertToLong(value, out l) || l < 0) return false;
            result = (ulong)l;
            return true;
        }

        public static ulong? TryConvertToUInt64(this object value)
        {
            ulong i;
            return TryConvertToUInt64(value, out i) ? i : (ulong?)null;
        }

        /// <summary>
        /// "true"/"false", "yes"/"no", "on"/"off" and "1"/"0", any case.
        /// </summary>
        public static bool TryString2Bool(this string value, out bool result)
        {
            result = false;
            if (value == null) return false;
            switch (value.Trim().ToLowerInvariant())
            {
                case "true":
                case "yes":
                case "on":
                case "1":
                    result = true;
                    return true;
                case "false":
                case "no":
                case "off":
                case "0":
                    return true;
            }
            return false;
        }

        public static bool TryConvertToBool(this object value, out bool result)
        {
            result = false;
            if (value == null) return false;
            if (value is bool) { result = (bool)value; return true; }
            if (value is string) return TryString2Bool((string)value, out result);
            double d;
            if (TryConvertToDouble(value, out d))
            {
                result = d != 0;
                return true;
            }
            return false;
        }

        public static bool? TryConvertToBool(this object value)
        {
            bool b;
            return TryConvertToBool(value, out b) ? b : (bool?)null;
        }

        /// <summary>
        /// True for a parameter reference of a fanned value: "{Name}" or "{Name:formula}".
        /// </summary>
        public static bool IsParameter(this object value)
        {
            string s = (value as string)?.Trim();
            return s != null && s.Length > 2 && s[0] == '{' && s[s.Length - 1] == '}';
        }

        public static string ObjectToString(this object value, EStringBehavior behavior = EStringBehavior.NORMAL)
        {
            if (value == null) return behavior == EStringBehavior.DEBUG ? "null" : string.Empty;
            string text;
            if (value is string) text = (string)value;
            else if (value is IEnumerable) text = "[" + Implode(((IEnumerable)value).Cast<object>().Select(c => ObjectToString(c, behavior)), ", ") + "]";
            else if (value is IFormattable) text = ((IFormattable)value).ToString(null, CultureInfo.InvariantCulture);
            else text = value.ToString();
            return behavior == EStringBehavior.DEBUG ? value.GetType().Name + "(" + text + ")" : text;
        }

        /// <summary>
        /// True if value is a T or a ParameterValueContainer holding (or naming) one.
        /// </summary>
        public static bool HasValue<T>(this object value)
        {
            return ParameterValueContainer.HasValue<T>(value);
        }

        public static T GetValue<T>(this object value)
        {
            return ParameterValueContainer.GetValue<T>(value);
        }

        /// <summary>
        /// A description of an audio file: "MP3, 44100 Hz, 2 channels, 32 bit, 00:03:25".
        /// </summary>
        public static string GetDetails(Stream data, string extension)
        {
            string type = (extension ?? string.Empty).TrimStart('.').ToUpperInvariant();
            try
            {
                using (NAudio.Wave.WaveStream reader = AudioTools.AudioTools.OpenReader(data, extension))
                {
                    NAudio.Wave.WaveFormat f = reader.WaveFormat;
                    return string.Format(CultureInfo.InvariantCulture, "{0}, {1} Hz, {2} channels, {3} bit, {4:hh\\:mm\\:ss}",
                        type, f.SampleRate, f.Channels, f.BitsPerSample, reader.TotalTime);
                }
            }
            catch (NotSupportedException)
            {
                return string.Format(CultureInfo.InvariantCulture, "{0}, {1}", type, FormatBytes(data.Length, null));
            }
        }

        public static MemoryStream ToMS(this byte[] data)
        {
            return new MemoryStream(data);
        }

        public static byte[] ToByteArray(int[] values)
        {
            byte[] bytes = new byte[values.Length * sizeof(int)];
            Buffer.BlockCopy(values, 0, bytes, 0, bytes.Length);
            return bytes;
        }

        /// <summary>
        /// The lines of a text stream (UTF-8), read as they are enumerated.
        /// </summary>
        public static IEnumerable<string> ReadLines(Stream stream)
        {
            using (var reader = new StreamReader(stream))
            {
                string line;
                while ((line = reader.ReadLine()) != null)
                    yield return line;
            }
        }

        /// <summary>
        /// Observes the task's exception (so it is not rethrown on finalization) and hands the
        /// task back.
        /// </summary>
        public static Task IgnoreExceptions(this Task task)
        {
            task.ContinueWith(t => { var ignored = t.Exception; }, TaskContinuationOptions.OnlyOnFaulted | TaskContinuationOptions.ExecuteSynchronously);
            return task;
        }

        public static void CopyStream(this Stream source, Stream destination)
        {
            source.CopyTo(destination);
        }

        /// <summary>
        /// A copy of the image scaled to width x height.
        /// </summary>
        public static Image Resize(this Image image, int width, int height, InterpolationMode mode)
        {
            var result = new Bitmap(width, height);
            using (Graphics g = Graphics.FromImage(result))
            {
                g.InterpolationMode = mode;
                g.PixelOffsetMode = PixelOffsetMode.Half;
                g.DrawImage(image, new Rectangle(0, 0, width, height));
            }
            return result;
        }

        public static Color FromXnaColor(this Microsoft.Xna.Framework.Color color)
        {
            return Color.FromArgb(color.A, color.R, color.G, color.B);
        }

        public static T Or<T>(this T value, T flag) where T : struct, Enum
        {
            return (T)Enum.ToObject(typeof(T), Convert.ToUInt64(value) | Convert.ToUInt64(flag));
        }

        #endregion

        #region text

        public static bool EqualsIgnoreCase(this string a, string b)
        {
            return string.Equals(a, b, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Compares ignoring case; with allowNullAndEmpty a null and an empty text count as equal.
        /// </summary>
        public static bool EqualsIgnoreCase(this string a, string b, bool allowNullAndEmpty)
        {
            if (allowNullAndEmpty && string.IsNullOrEmpty(a) && string.IsNullOrEmpty(b)) return true;
            return EqualsIgnoreCase(a, b);
        }

        public static bool ContainsIgnoreCase(this string text, string part)
        {
            return text != null && part != null && text.IndexOf(part, StringComparison.OrdinalIgnoreCase) >= 0;
        }

        public static bool ContainsIgnoreCase(this IEnumerable<string> values, string value)
        {
            return values != null && values.Any(c => EqualsIgnoreCase(c, value));
        }

        /// <summary>
        /// "dimmer curve", "dimmer_curve" and "DIMMER CURVE" give "DimmerCurve".
        /// </summary>
        public static string ToCamelcase(this string text)
        {
            if (string.IsNullOrEmpty(text)) return text;
            var sb = new StringBuilder(text.Length);
            bool upper = true;
            foreach (char c in text)
            {
                if (char.IsWhiteSpace(c) || c == '_' || c == '-')
                {
                    upper = true;
                    continue;
                }
                sb.Append(upper ? char.ToUpperInvariant(c) : char.ToLowerInvariant(c));
                upper = false;
            }
            return sb.ToString();
        }

        public static string ToCamelcase(this Enum value)
        {
            return ToCamelcase(value.ToString());
        }

        public static string Implode<T>(this IEnumerable<T> values, string separator = ", ", bool skipNull = true)
        {
            if (values == null) return string.Empty;
            IEnumerable<T> v = skipNull ? values.Where(c => c != null) : values;
            return string.Join(separator, v.Select(c => c == null ? string.Empty : ObjectToString(c)));
        }

        public static string Implode<T>(this IEnumerable<T> values, char separator)
        {
            return Implode(values, separator.ToString());
        }

        /// <summary>
        /// name if no existing name equals it (ignoring case), else "name 2", "name 3", ...
        /// </summary>
        public static string NextName(this IEnumerable<string> existing, string name)
        {
            var used = new HashSet<string>(existing.NullToEmpty().Where(c => c != null), StringComparer.OrdinalIgnoreCase);
            if (!used.Contains(name)) return name;
            for (int i = 2; ; i++)
            {
                string candidate = name + " " + i;
                if (!used.Contains(candidate)) return candidate;
            }
        }

        /// <summary>
        /// 1536 gives "1.5 KB".
        /// </summary>
        public static string FormatBytes(long bytes, IFormatProvider provider)
        {
            string[] units = { "B", "KB", "MB", "GB", "TB" };
            double v = bytes;
            int u = 0;
            while (Math.Abs(v) >= 1024 && u < units.Length - 1)
            {
                v /= 1024;
                u++;
            }
            return string.Format(provider ?? CultureInfo.InvariantCulture, "{0:0.#} {1}", v, units[u]);
        }

        /// <summary>
        /// Whole number with group separators: 1234567 gives "1,234,567".
        /// </summary>
        public static string FormatDecimal<T>(this T value) where T : IFormattable
        {
            return FormatDecimal(value, CultureInfo.InvariantCulture);
        }

        public static string FormatDecimal<T>(this T value, IFormatProvider provider) where T : IFormattable
        {
            return value.ToString("#,0", provider);
        }

        public static string FormatDouble2(this double value)
        {
            return value.ToString("0.00", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// "#RRGGBB", with alpha "#AARRGGBB" when not opaque.
        /// </summary>
        public static string FormatColor(this Color color)
        {
            return color.A == 255
                ? string.Format("#{0:X2}{1:X2}{2:X2}", color.R, color.G, color.B)
                : string.Format("#{0:X2}{1:X2}{2:X2}{3:X2}", color.A, color.R, color.G, color.B);
        }

        public static int CalculateHash(params object[] values)
        {
            unchecked
            {
                int hash = 17;
                foreach (object v in values.NullToEmpty())
                    hash = hash * 31 + (v is IEnumerable && !(v is string) ? CalculateHash(((IEnumerable)v).Cast<object>().ToArray()) : v?.GetHashCode() ?? 0);
                return hash;
            }
        }

        #endregion

        #region xml

        /// <summary>
        /// Value of the attribute whose name equals attributeName ignoring case, or null.
        /// </summary>
        public static string GetAttributeIgnoreCase(this XmlNode node, string attributeName)
        {
            if (node?.Attributes == null) return null;
            foreach (XmlAttribute a in node.Attributes)
                if (EqualsIgnoreCase(a.Name, attributeName))
                    return a.Value;
            return null;
        }

        /// <summary>
        /// The element nodes of the list (text and comments left out).
        /// </summary>
        public static XmlNode[] GetChildNodes(this XmlNodeList nodes)
        {
            return nodes == null ? new XmlNode[0] : nodes.OfType<XmlElement>().Cast<XmlNode>().ToArray();
        }

        /// <summary>
        /// The node and its parents as a path, for messages: "device/beam/dimmer".
        /// </summary>
        public static string GetSelfAndParentsString(this XmlNode node)
        {
            var parts = new List<string>();
            for (XmlNode n = node; n != null && !(n is XmlDocument); n = n.ParentNode)
                parts.Add(n.Name);
            parts.Reverse();
            return string.Join("/", parts);
        }

        #endregion

        #region collections

        public static bool Empty<T>(this IEnumerable<T> values)
        {
            return values == null || !values.Any();
        }

        public static bool NotEmpty<T>(this IEnumerable<T> values)
        {
            return !Empty(values);
        }

        /// <summary>
        /// The collection form, for callers that import LumosTools with using static.
        /// </summary>
        public static bool Empty<T>(ICollection<T> values)
        {
            return values == null || values.Count == 0;
        }

        /// <summary>
        /// The array form, for callers that import LumosTools with using static.
        /// </summary>
        public static bool NotEmpty<T>(T[] values)
        {
            return values != null && values.Length > 0;
        }

        public static bool Exactly<T>(this IEnumerable<T> values, int count, bool nullResult = false)
        {
            return values == null ? nullResult : values.Take(count + 1).Count() == count;
        }

        public static bool MoreThen<T>(this IEnumerable<T> values, int count, bool nullResult = false)
        {
            return values == null ? nullResult : values.Skip(count).Any();
        }

        public static bool LessThen<T>(this IEnumerable<T> values, int count, bool nullResult = true)
        {
            return values == null ? nullResult : values.Take(count).Count() < count;
        }

        public static bool LessThenOrEqual<T>(this IEnumerable<T> values, int count)
        {
            return values == null || values.Take(count + 1).Count() <= count;
        }

        public static bool None<T>(this IEnumerable<T> values, Func<T, bool> predicate = null)
        {
            return values == null || (predicate == null ? !values.Any() : !values.Any(predicate));
        }

        /// <summary>
        /// True if all values are equal (also for none or one).
        /// </summary>
        public static bool Same<T>(this IEnumerable<T> values)
        {
            if (values == null) return true;
            using (var e = values.GetEnumerator())
            {
                if (!e.MoveNext()) return true;
                T first = e.Current;
                while (e.MoveNext())
                    if (!EqualityComparer<T>.Default.Equals(first, e.Current)) return false;
            }
            return true;
        }

        /// <summary>
        /// True if equals holds between the first value and each other one.
        /// </summary>
        public static bool Same<T>(this IEnumerable<T> values, Func<T, T, bool> equals)
        {
            if (values == null) return true;
            using (var e = values.GetEnumerator())
            {
                if (!e.MoveNext()) return true;
                T first = e.Current;
                while (e.MoveNext())
                    if (!equals(first, e.Current)) return false;
            }
            return true;
        }

        public static IEnumerable<T> NotNull<T>(this IEnumerable<T> values)
        {
            return values.NullToEmpty().Where(c => c != null);
        }

        public static IEnumerable<T> NotNull<T>(this IEnumerable<T?> values) where T : struct
        {
            return values.NullToEmpty().Where(c => c.HasValue).Select(c => c.Value);
        }

        public static IEnumerable<string> NotNullOrEmpty(this IEnumerable<string> values)
        {
            return values.NullToEmpty().Where(c => !string.IsNullOrEmpty(c));
        }

        public static IEnumerable<T> NullToEmpty<T>(this IEnumerable<T> values)
        {
            return values ?? Enumerable.Empty<T>();
        }

        public static T[] NullToEmpty<T>(this T[] values)
        {
            return values ?? new T[0];
        }

        public static List<T> NullToEmpty<T>(this List<T> values)
        {
            return values ?? new List<T>();
        }

        public static string NullToEmpty(this string value)
        {
            return value ?? string.Empty;
        }

        public static IEnumerable<T> Append<T>(this IEnumerable<T> values, params T[] items)
        {
            return values.NullToEmpty().Concat(items.NullToEmpty());
        }

        public static IEnumerable<T> Prepend<T>(this IEnumerable<T> values, params T[] items)
        {
            return items.NullToEmpty().Concat(values.NullToEmpty());
        }

        public static IEnumerable<T> ToEnumerable<T>(this T item)
        {
            return new[] { item };
        }

        public static HashSet<T> ToHashSet<T>(IEnumerable<T> values)
        {
            return new HashSet<T>(values.NullToEmpty());
        }

        public static void AddRange<T>(this ISet<T> set, IEnumerable<T> values)
        {
            foreach (T v in values.NullToEmpty())
                set.Add(v);
        }

        /// <summary>
        /// Runs action for each value, in parallel if asked.
        /// </summary>
        public static void ForEach<T>(this IEnumerable<T> values, Action<T> action, bool parallel = false)
        {
            if (values == null) return;
            if (parallel)
                Parallel.ForEach(values, action);
            else
                foreach (T v in values.ToList())
                    action(v);
        }

        public static int IndexOf<T>(this IEnumerable<T> values, Func<T, bool> predicate)
        {
            int i = 0;
            foreach (T v in values.NullToEmpty())
            {
                if (predicate(v)) return i;
                i++;
            }
            return -1;
        }

        public static int LastIndexOf<T>(this IEnumerable<T> values, Func<T, bool> predicate)
        {
            int i = 0, found = -1;
            foreach (T v in values.NullToEmpty())
            {
                if (predicate(v)) found = i;
                i++;
            }
            return found;
        }

        /// <summary>
        /// The items of type TFilter must match predicate, all other items are kept.
        /// </summary>
        public static IEnumerable<T> WhereForType<T, TFilter>(this IEnumerable<T> values, Func<TFilter, bool> predicate) where TFilter : T
        {
            return values.NullToEmpty().Where(c => !(c is TFilter) || predicate((TFilter)c));
        }

        /// <summary>
        /// Items whose type is exactly T (no subclasses).
        /// </summary>
        public static IEnumerable<T> OfTypeExactly<T>(this IEnumerable values)
        {
            return values == null ? Enumerable.Empty<T>() : values.Cast<object>().Where(c => c != null && c.GetType() == typeof(T)).Cast<T>();
        }

        /// <summary>
        /// The items and all their descendants (depth first).
        /// </summary>
        public static IEnumerable<T> Traverse<T>(this IEnumerable<T> items, Func<T, IEnumerable<T>> children)
        {
            var stack = new Stack<T>(items.NullToEmpty().Reverse());
            while (stack.Count > 0)
            {
                T item = stack.Pop();
                yield return item;
                foreach (T child in children(item).NullToEmpty().Reverse())
                    stack.Push(child);
            }
        }

        public static IEnumerable<T> Traverse<T>(this T item, Func<T, IEnumerable<T>> children)
        {
            return Traverse(new[] { item }, children);
        }

        /// <summary>
        /// The chain of parents (parent(item), parent(parent(item)), ... until null), the item
        /// itself first if includeSelf.
        /// </summary>
        public static IEnumerable<T> GetParents<T>(this T item, Func<T, T> parent, bool includeSelf = false) where T : class
        {
            for (T p = includeSelf ? item : (item == null ? null : parent(item)); p != null; p = parent(p))
                yield return p;
        }

        /// <summary>
        /// Takes the items of both in turn: a1, b1, a2, b2, ...
        /// </summary>
        public static IEnumerable<T> ShuffleTogether<T>(this IEnumerable<T> first, IEnumerable<T> second)
        {
            using (var a = first.NullToEmpty().GetEnumerator())
            using (var b = second.NullToEmpty().GetEnumerator())
            {
                bool hasA = a.MoveNext(), hasB = b.MoveNext();
                while (hasA || hasB)
                {
                    if (hasA) { yield return a.Current; hasA = a.MoveNext(); }
                    if (hasB) { yield return b.Current; hasB = b.MoveNext(); }
                }
            }
        }

        public static List<T> ToListIfRequired<T>(this IEnumerable<T> values, EToCollectionBehaviour behaviour = EToCollectionBehaviour.CopyIfRequired)
        {
            if (values == null) return new List<T>();
            var list = values as List<T>;
            switch (behaviour)
            {
                case EToCollectionBehaviour.AlwaysCopy:
                    return new List<T>(values);
                case EToCollectionBehaviour.ContentCopyRequiresReadOnly:
                    if (values is ReadOnlyCollection<T>) return new List<T>(values);
                    return list ?? new List<T>(values);
                default:
                    return list ?? new List<T>(values);
            }
        }

        /// <summary>
        /// Same items in the same order (equal references when both are null).
        /// </summary>
        public static bool EqualsContent<T>(this IEnumerable<T> a, IEnumerable<T> b, IEqualityComparer<T> comparer = null)
        {
            if (ReferenceEquals(a, b)) return true;
            if (a == null || b == null) return false;
            return a.SequenceEqual(b, comparer ?? EqualityComparer<T>.Default);
        }

        public static bool EqualsReferential(this object a, object b)
        {
            return ReferenceEquals(a, b);
        }

        public static bool EqualsOne<T>(this T value, params T[] options)
        {
            return options != null && options.Contains(value);
        }

        public static TValue TryGetWithDefault<TKey, TValue>(this IDictionary<TKey, TValue> dictionary, TKey key, TValue defaultValue = default(TValue))
        {
            TValue v;
            return dictionary != null && key != null && dictionary.TryGetValue(key, out v) ? v : defaultValue;
        }

        /// <summary>
        /// The key of the first entry holding value, or default.
        /// </summary>
        public static TKey KeyOf<TKey, TValue>(this IDictionary<TKey, TValue> dictionary, TValue value)
        {
            return dictionary.FirstOrDefault(c => EqualityComparer<TValue>.Default.Equals(c.Value, value)).Key;
        }

        /// <summary>
        /// Adds or replaces the entries of source in target.
        /// </summary>
        public static void Merge<TKey, TValue>(this IDictionary<TKey, TValue> target, IEnumerable<KeyValuePair<TKey, TValue>> source)
        {
            foreach (var pair in source.NullToEmpty())
                target[pair.Key] = pair.Value;
        }

        public static ReadOnlyDictionary<TKey, TValue> AsReadOnly<TKey, TValue>(this IDictionary<TKey, TValue> dictionary)
        {
            return new ReadOnlyDictionary<TKey, TValue>(dictionary);
        }

        /// <summary>
        /// Row (dimension 0) or column (dimension 1) index of a 2D array.
        /// </summary>
        public static T[] ArrayExtract<T>(this T[,] array, int dimension, int index)
        {
            int n = array.GetLength(1 - dimension);
            var result = new T[n];
            for (int i = 0; i < n; i++)
                result[i] = dimension == 0 ? array[index, i] : array[i, index];
            return result;
        }

        /// <summary>
        /// count values repeating the given ones: a, b, c, a, b, ...
        /// </summary>
        public static object[] ExtrapolateByCopy(IEnumerable<object> values, int count)
        {
            object[] v = values.NullToEmpty().ToArray();
            var result = new object[Math.Max(0, count)];
            if (v.Length == 0) return result;
            for (int i = 0; i < result.Length; i++)
                result[i] = v[i % v.Length];
            return result;
        }

        /// <summary>
        /// count values running back and forth over the given ones: a, b, c, b, a, b, ...
        /// </summary>
        public static object[] AlternateByCopy(IEnumerable<object> values, int count)
        {
            object[] v = values.NullToEmpty().ToArray();
            var result = new object[Math.Max(0, count)];
            if (v.Length == 0) return result;
            int period = v.Length == 1 ? 1 : 2 * v.Length - 2;
            for (int i = 0; i < result.Length; i++)
            {
                int p = i % period;
                result[i] = v[p < v.Length ? p : period - p];
            }
            return result;
        }

        #endregion

        #region parameters

        public static T WithName<T>(this IParameterable<T> parameterable, string name, bool throwIfMissing = false) where T : ParameterBase
        {
            return WithName(parameterable?.Parameters, name, throwIfMissing);
        }

        /// <summary>
        /// The parameter with that name (ignoring case), or null (an exception if asked).
        /// </summary>
        public static T WithName<T>(this IEnumerable<T> parameters, string name, bool throwIfMissing = false) where T : ParameterBase
        {
            T p = parameters.NullToEmpty().FirstOrDefault(c => c != null && EqualsIgnoreCase(c.Name, name));
            if (p == null && throwIfMissing) throw new KeyNotFoundException("No parameter named " + name);
            return p;
        }

        #endregion
    }
}
