// Stand-in for the maker's shared library (LumosLIB): text handling of the translation helpers.
using System;

namespace LumosLIB.Tools.I18n
{
    /// <summary>
    /// No translation catalogue is loaded: texts pass through untranslated, with their format
    /// arguments applied.
    /// </summary>
    public static class Text
    {
        /// <summary>
        /// The text (a format string) with its arguments applied: "Cue {0}"._(3).
        /// </summary>
        public static string _(this string text, params object[] args)
        {
            return Translate(text, args);
        }

        public static string Translate(string text, params object[] args)
        {
            if (text == null) return null;
            if (args == null || args.Length == 0) return text;
            try
            {
                return string.Format(text, args);
            }
            catch (FormatException)
            {
                return text;
            }
        }
    }
}
