// Stand-in for the maker's shared library (LumosLIB): text layout settings that can be serialized.
using System;
using System.Drawing;

namespace LumosLIB.GUI.Windows.PropertyGrid
{
    [Serializable]
    public sealed class SerializableStringFormat
    {
        public StringAlignment Alignment { get; set; }

        public StringAlignment LineAlignment { get; set; }

        public StringFormatFlags FormatFlags { get; set; }

        public StringTrimming Trimming { get; set; }

        /// <summary>
        /// A new StringFormat with these settings.
        /// </summary>
        public StringFormat StringFormat
        {
            get
            {
                return new StringFormat(FormatFlags) { Alignment = Alignment, LineAlignment = LineAlignment, Trimming = Trimming };
            }
        }

        public static explicit operator SerializableStringFormat(StringFormat format)
        {
            if (format == null) return null;
            return new SerializableStringFormat
            {
                Alignment = format.Alignment,
                LineAlignment = format.LineAlignment,
                FormatFlags = format.FormatFlags,
                Trimming = format.Trimming
            };
        }
    }
}
