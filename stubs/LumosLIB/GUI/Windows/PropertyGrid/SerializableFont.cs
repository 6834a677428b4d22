// Stand-in for the maker's shared library (LumosLIB): a font as its invariant text form ("Arial; 12pt").
using System;

namespace LumosLIB.GUI.Windows.PropertyGrid
{
    [Serializable]
    public sealed class SerializableFont
    {
        public SerializableFont(string fontString)
        {
            FontString = fontString;
        }

        /// <summary>
        /// The font as FontConverter writes it (invariant culture).
        /// </summary>
        public string FontString { get; }

        public static explicit operator SerializableFont(string fontString)
        {
            return fontString == null ? null : new SerializableFont(fontString);
        }

        public override string ToString()
        {
            return FontString;
        }
    }
}
