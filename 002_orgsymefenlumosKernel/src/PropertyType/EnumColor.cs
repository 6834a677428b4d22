using System;
using System.Drawing;
using System.Globalization;

namespace org.symefen.lumos.Kernel.PropertyType
{
    /// <summary>
    /// One colour of a colour wheel or colour list: the colour, its caption, the wheel it sits on
    /// (-1 when it belongs to no wheel) and its slot on that wheel. Without an explicit ID the
    /// caption, or else the colour as "#RRGGBB", identifies it.
    /// </summary>
    [Serializable]
    public class EnumColor : IEnumObject
    {
        private readonly string _id;

        public static EnumColor White => FromColor(Color.White, null, "White", 0);

        public EnumColor(Color color, string id, string caption, int colorwheelIndex, int colorIndex)
        {
            ColorColor = color;
            _id = id;
            Caption = caption;
            ColorwheelIndex = colorwheelIndex;
            ColorIndex = colorIndex;
        }

        /// <summary>
        /// A colour that belongs to no wheel.
        /// </summary>
        public static EnumColor FromColor(Color color, string id, string caption, int colorIndex)
        {
            return new EnumColor(color, id, caption, -1, colorIndex);
        }

        public Color ColorColor { get; private set; }

        public string Caption { get; private set; }

        public int ColorwheelIndex { get; private set; }

        public int ColorIndex { get; private set; }

        /// <summary>
        /// A wheel slot that must not be combined with other wheels to mix colours.
        /// </summary>
        public bool ExcludeFromMixing { get; set; }

        public string ID => _id ?? (string.IsNullOrEmpty(Caption) ? ColorToString(ColorColor) : Caption);

        public int Index => ColorIndex;

        public string ImageFile => null;

        public static implicit operator Color(EnumColor color)
        {
            return color == null ? Color.Empty : color.ColorColor;
        }

        internal static string ColorToString(Color c)
        {
            return string.Format(CultureInfo.InvariantCulture, "#{0:X2}{1:X2}{2:X2}", c.R, c.G, c.B);
        }

        public override bool Equals(object obj)
        {
            EnumColor other = obj as EnumColor;
            return other != null && other.ColorColor.ToArgb() == ColorColor.ToArgb() && other.ColorwheelIndex == ColorwheelIndex
                && other.ColorIndex == ColorIndex && Equals(other.ID, ID);
        }

        public override int GetHashCode()
        {
            return ColorColor.ToArgb() ^ ColorwheelIndex * 31 ^ ColorIndex;
        }

        public override string ToString()
        {
            return string.IsNullOrEmpty(Caption) ? ColorToString(ColorColor) : Caption;
        }
    }
}
