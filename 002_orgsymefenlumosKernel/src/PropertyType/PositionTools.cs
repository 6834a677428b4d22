/*
 * Turns loosely typed values into Position objects and draws fanned positions on a pan/tilt grid.
 * The drawing method reads the fanned value's FanningValues and keeps only the entries that
 * TryConvertToPosition accepts. It then maps each entry's pan and tilt into the given rectangle
 * relative to min and max.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using LumosLIB.Kernel.Scene.Fanning;
using LumosLIB.Tools;

namespace org.symefen.lumos.Kernel.PropertyType
{
    public static class PositionTools
    {
        /// <summary>
        /// Reads a Position (as it is), a Scale (X as pan, Y as tilt) or two numbers.
        /// </summary>
        public static bool TryConvertToPosition(this object value, out Position position)
        {
            // The out value stays null on every false return.
            position = null;
            switch (value)
            {
                case null:
                    return false;
                // The same instance is returned, not a copy, so changes made through the result
                // also change the input.
                case Position p:
                    position = p;
                    return true;
                case Scale s:
                    // An unset scale axis becomes an unset position axis.
                    position = new Position(s.ScaleXSet ? s.ScaleX : (double?)null, s.ScaleYSet ? s.ScaleY : (double?)null);
                    return true;
                // Elements after the first two are ignored. A shorter array matches no case and
                // gives false.
                case double[] d when d.Length >= 2:
                    position = new Position(d[0], d[1]);
                    return true;
                case object[] o when o.Length >= 2:
                    double pan, tilt;
                    // Both elements must convert; if only pan converts, the method returns false
                    // and leaves position null.
                    if (!o[0].TryConvertToDouble(out pan) || !o[1].TryConvertToDouble(out tilt)) return false;
                    position = new Position(pan, tilt);
                    return true;
                default:
                    return false;
            }
        }

        /// <summary>
        /// Draws a pan/tilt plane from min to max (pan to the right, tilt upwards) with count
        /// grid lines per axis, and each position of the fanned value as a dot: the first in
        /// mainDotColor, the others in childrenColor.
        /// </summary>
        public static void DrawPositionFannedValue(PositionFannedValue value, Graphics g, Rectangle area, Position max, Position min,
            int count, Color foreColor, Color mainDotColor, Color childrenColor, float lineWidth, float dotSize)
        {
            // A range of zero is handled below by centring the dot, while a negative range mirrors
            // that axis.
            double panRange = max.Pan - min.Pan, tiltRange = max.Tilt - min.Tilt;
            // The width is kept at no less than 0.1, so a zero or negative lineWidth still gives a
            // drawable pen.
            using (Pen pen = new Pen(foreColor, Math.Max(lineWidth, 0.1f)))
            {
                // Runs count+1 times so both edges are drawn: with count 4 and a width of 100, the
                // vertical lines fall at offsets 0, 25, 50, 75 and 100. A count of 0 or less draws
                // only the left and top lines.
                for (int i = 0; i <= Math.Max(count, 0); i++)
                {
                    float x = area.X + area.Width * (float)i / Math.Max(count, 1);
                    float y = area.Y + area.Height * (float)i / Math.Max(count, 1);
                    g.DrawLine(pen, x, area.Top, x, area.Bottom);
                    g.DrawLine(pen, area.Left, y, area.Right, y);
                }
            }
            List<Position> positions = new List<Position>();
            // A null FanningValues draws no dots. Entries that do not convert are skipped, so the
            // first entry that does convert gets mainDotColor.
            foreach (object o in (IEnumerable)value.FanningValues ?? new object[0])
            {
                Position p;
                if (o.TryConvertToPosition(out p)) positions.Add(p);
            }
            // Iterating backwards draws the first position last, so its dot sits on top of any
            // overlapping child dots.
            for (int i = positions.Count - 1; i >= 0; i--)
            {
                Position p = positions[i];
                // For example, with min pan 0, max pan 540 and pan 135, the dot sits a quarter of
                // the width from the left edge.
                float x = area.X + (float)(panRange != 0 ? (p.Pan - min.Pan) / panRange : 0.5) * area.Width;
                // Measured up from the bottom edge, because screen y grows downward.
                float y = area.Bottom - (float)(tiltRange != 0 ? (p.Tilt - min.Tilt) / tiltRange : 0.5) * area.Height;
                using (SolidBrush b = new SolidBrush(i == 0 ? mainDotColor : childrenColor))
                    g.FillEllipse(b, x - dotSize / 2, y - dotSize / 2, dotSize, dotSize);
            }
        }
    }
}
