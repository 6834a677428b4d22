// Stand-in for the XNA renderer's Color (Microsoft.Xna.Framework): an RGBA colour of four bytes.
namespace Microsoft.Xna.Framework
{
    public struct Color
    {
        /// <summary>
        /// Plain fields here; XNA's Color exposes these as properties over one packed value.
        /// </summary>
        public byte R;
        public byte G;
        public byte B;
        public byte A;

        public Color(int r, int g, int b) : this(r, g, b, 255)
        {
        }

        public Color(int r, int g, int b, int alpha)
        {
            R = clamp(r);
            G = clamp(g);
            B = clamp(b);
            A = clamp(alpha);
        }

        private static byte clamp(int v)
        {
            return (byte)(v < 0 ? 0 : v > 255 ? 255 : v);
        }

        public static Color Black => new Color(0, 0, 0, 255);
        public static Color White => new Color(255, 255, 255, 255);
        public static Color Blue => new Color(0, 0, 255, 255);

        public override string ToString()
        {
            return $"{{R:{R} G:{G} B:{B} A:{A}}}";
        }
    }
}
