using System;

namespace org.symefen.lumos.Kernel.HAL.Handler
{
    /// <summary>
    /// Cleans up hand-written numbers from definition files ("12,5 %", "540°").
    /// </summary>
    public static class ShittyUserInputTools
    {
        /// <summary>
        /// Cuts a unit suffix ("%", "°", " Hz", "ms" ...) after the last digit. Text without any
        /// digit is returned unchanged.
        /// </summary>
        public static string RemoveTrailingUnits(string input)
        {
            if (string.IsNullOrEmpty(input))
                return input;
            string s = input.Trim();
            int end = s.Length;
            while (end > 0 && !char.IsDigit(s[end - 1]))
                end--;
            if (end == 0)
                return input;
            return s.Substring(0, end);
        }

        /// <summary>
        /// Writes a number with '.' as decimal separator: "12,5" gives "12.5", "1.234,5" gives
        /// "1234.5", blanks are removed.
        /// </summary>
        public static string SanitizeDoubleInputString(string input)
        {
            if (string.IsNullOrEmpty(input))
                return input;
            string s = input.Trim().Replace(" ", string.Empty);
            int comma = s.LastIndexOf(',');
            int dot = s.LastIndexOf('.');
            if (comma < 0)
                return s;
            if (dot < 0)
                return s.Replace(',', '.');
            // Both separators: the last one is the decimal separator, the other one groups thousands.
            if (comma > dot)
                return s.Replace(".", string.Empty).Replace(',', '.');
            return s.Replace(",", string.Empty);
        }
    }
}
