// Stand-in for the maker's shared library (LumosLIB): a text marked for translation.
using System;

namespace LumosLIB.Tools.I18n
{
    /// <summary>
    /// A text with its format arguments; it reads as the text with the arguments applied (no
    /// translation catalogue is loaded).
    /// </summary>
    [Serializable]
    public sealed class Translatable
    {
        private readonly string text;
        private readonly object[] args;

        private Translatable(string text, object[] args)
        {
            this.text = text;
            this.args = args;
        }

        public static Translatable _(string text, params object[] args)
        {
            return new Translatable(text, args);
        }

        public static implicit operator string(Translatable translatable)
        {
            return translatable?.ToString();
        }

        public override string ToString()
        {
            return Text.Translate(text, args);
        }
    }
}
