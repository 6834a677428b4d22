// Stand-in for the maker's shared library (LumosLIB): conversion of colours to hue, saturation and value.
using System;
using System.Drawing;

namespace LumosLIB.Tools
{
    /// <summary>
    /// Hue in degrees (0..360, negative for a grey without hue), saturation and value 0..1.
    /// </summary>
    [Serializable]
    public class HSV
    {
        public double H { get; set; }

        public double S { get; set; }

        public double V { get; set; }

        public override string ToString()
        {
            return string.Format("H {0:0.#} S {1:0.###} V {2:0.###}", H, S, V);
        }
    }

    public static class HSVConverter
    {
        public static HSV ColortoHSV(Color color)
        {
            return RGBtoHSV(color.R / 255d, color.G / 255d, color.B / 255d);
        }

        /// <summary>
        /// r, g, b 0..1.
        /// </summary>
        public static HSV RGBtoHSV(double r, double g, double b)
        {
            double max = Math.Max(r, Math.Max(g, b));
            double min = Math.Min(r, Math.Min(g, b));
            double delta = max - min;
            var hsv = new HSV { V = max, S = max <= 0 ? 0 : delta / max, H = -1 };
            if (delta <= 0) return hsv;
            double h;
            if (max == r) h = (g - b) / delta;
            else if (max == g) h = 2 + (b - r) / delta;
            else h = 4 + (r - g) / delta;
            h *= 60;
            if (h < 0) h += 360;
            hsv.H = h;
            return hsv;
        }
    }
}
