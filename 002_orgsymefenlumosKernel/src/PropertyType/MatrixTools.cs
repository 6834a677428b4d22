using System;
using System.Drawing;
using SmoothingMode = System.Drawing.Drawing2D.SmoothingMode;
using System.Linq;
using org.symefen.lumos.Kernel.PropertyType;

// Matrix and radix helpers of the shared tools namespace. They live in the kernel because they
// work on the kernel's pixel types (Matrix, IMatrix, Radix and their scroll directions).
namespace LumosLIB.Tools
{
    public static class MatrixTools
    {
        /// <summary>
        /// A Matrix with the cells of any matrix view.
        /// </summary>
        public static Matrix ToMatrix(this IMatrix matrix)
        {
            Matrix m = matrix as Matrix;
            if (m != null) return m;
            Color[,] colors = new Color[matrix.Rows, matrix.Columns];
            for (int r = 0; r < matrix.Rows; r++)
                for (int c = 0; c < matrix.Columns; c++)
                    colors[r, c] = matrix[r, c];
            m = Matrix.FromColors(colors);
            m.Empty = matrix.Empty;
            return m;
        }

        /// <summary>
        /// Fills the matrix with a gradient from color1 to color2 running in the given direction
        /// (NONE: color1 everywhere).
        /// </summary>
        public static void FillMatrix(Matrix matrix, Color color1, Color color2, EMatrixScrollDirection direction)
        {
            int rows = matrix.Rows, columns = matrix.Columns;
            for (int r = 0; r < rows; r++)
                for (int c = 0; c < columns; c++)
                {
                    double x = columns > 1 ? (double)c / (columns - 1) : 0;
                    double y = rows > 1 ? (double)r / (rows - 1) : 0;
                    double t;
                    switch (direction)
                    {
                        case EMatrixScrollDirection.RIGHT: t = x; break;
                        case EMatrixScrollDirection.LEFT: t = 1 - x; break;
                        case EMatrixScrollDirection.DOWN: t = y; break;
                        case EMatrixScrollDirection.UP: t = 1 - y; break;
                        case EMatrixScrollDirection.RIGHTDOWN: t = (x + y) / 2; break;
                        case EMatrixScrollDirection.LEFTUP: t = 1 - (x + y) / 2; break;
                        case EMatrixScrollDirection.RIGHTUP: t = (x + 1 - y) / 2; break;
                        case EMatrixScrollDirection.LEFTDOWN: t = (1 - x + y) / 2; break;
                        case EMatrixScrollDirection.HORICENTER_OUT: t = Math.Abs(x - 0.5) * 2; break;
                        case EMatrixScrollDirection.HORICENTER_IN: t = 1 - Math.Abs(x - 0.5) * 2; break;
                        case EMatrixScrollDirection.VERTICENTER_OUT: t = Math.Abs(y - 0.5) * 2; break;
                        case EMatrixScrollDirection.VERTICENTER_IN: t = 1 - Math.Abs(y - 0.5) * 2; break;
                        case EMatrixScrollDirection.QUADCENTER_OUT: t = Math.Max(Math.Abs(x - 0.5), Math.Abs(y - 0.5)) * 2; break;
                        case EMatrixScrollDirection.QUADCENTER_IN: t = 1 - Math.Max(Math.Abs(x - 0.5), Math.Abs(y - 0.5)) * 2; break;
                        case EMatrixScrollDirection.CIRCLE_CLOCKWISE: t = Angle(x - 0.5, y - 0.5) / 360; break;
                        case EMatrixScrollDirection.HALFCIR_TOP: t = Math.Min(1, Angle(x - 0.5, y - 1) / 180); break;
                        default: t = 0; break;
                    }
                    matrix[r, c] = ColorTools.Blend(color2, color1, t);
                }
            matrix.Empty = false;
        }

        /// <summary>
        /// Fills the radix with a gradient from color1 to color2 in the given direction: across
        /// the largest ring, from ring to ring, or along the segments of each ring.
        /// </summary>
        public static void FillRadix(Radix radix, Color color1, Color color2, ERadixScrollDirection direction)
        {
            int rings = radix.Rings;
            for (int r = 0; r < rings; r++)
            {
                int segments = radix[r];
                for (int s = 0; s < segments; s++)
                {
                    double ringPos = rings > 1 ? (double)r / (rings - 1) : 0;
                    double segPos = segments > 1 ? (double)s / (segments - 1) : 0;
                    double angle = (s + 0.5) * 2 * Math.PI / Math.Max(1, segments);
                    // Horizontal position of the segment centre, 0 = left edge, 1 = right edge.
                    double x = 0.5 + Math.Sin(angle) * (r + 0.5) / (2.0 * Math.Max(1, rings));
                    double t;
                    switch (direction)
                    {
                        case ERadixScrollDirection.LargestRingLeftToRight: t = x; break;
                        case ERadixScrollDirection.LargestRingRightToLeft: t = 1 - x; break;
                        case ERadixScrollDirection.RingOutThenInFromTop: t = 1 - ringPos; break;
                        case ERadixScrollDirection.RingOutThenInFromBottom: t = ringPos; break;
                        case ERadixScrollDirection.SegmentS2BToB2S: t = segPos; break;
                        case ERadixScrollDirection.SegmentS2BToB2STop: t = 1 - Math.Abs(segPos - 0.5) * 2; break;
                        default: t = 0; break;
                    }
                    radix[r, s] = ColorTools.Blend(color2, color1, t);
                }
            }
            radix.Empty = false;
        }

        private static double Angle(double dx, double dy)
        {
            // Clockwise from the top.
            double a = Math.Atan2(dx, -dy) * 180 / Math.PI;
            return a < 0 ? a + 360 : a;
        }

        /// <summary>
        /// Draws the matrix scaled onto a bitmap of width x height.
        /// </summary>
        public static Bitmap CreateBitmapFromMatrix(Matrix matrix, int width, int height)
        {
            Bitmap bmp = new Bitmap(Math.Max(1, width), Math.Max(1, height));
            using (Graphics g = Graphics.FromImage(bmp))
            {
                g.Clear(Color.Black);
                if (matrix.Rows == 0 || matrix.Columns == 0) return bmp;
                for (int r = 0; r < matrix.Rows; r++)
                    for (int c = 0; c < matrix.Columns; c++)
                    {
                        int x0 = bmp.Width * c / matrix.Columns, x1 = bmp.Width * (c + 1) / matrix.Columns;
                        int y0 = bmp.Height * r / matrix.Rows, y1 = bmp.Height * (r + 1) / matrix.Rows;
                        using (SolidBrush b = new SolidBrush(matrix[r, c]))
                            g.FillRectangle(b, x0, y0, Math.Max(1, x1 - x0), Math.Max(1, y1 - y0));
                    }
            }
            return bmp;
        }

        /// <summary>
        /// Draws each cell as a block of cellWidth x cellHeight pixels with gap pixels between
        /// the cells.
        /// </summary>
        public static Bitmap CreateBitmapFromMatrix(Matrix matrix, int cellWidth, int cellHeight, int gap)
        {
            int w = Math.Max(1, matrix.Columns * cellWidth + Math.Max(0, matrix.Columns - 1) * gap);
            int h = Math.Max(1, matrix.Rows * cellHeight + Math.Max(0, matrix.Rows - 1) * gap);
            Bitmap bmp = new Bitmap(w, h);
            using (Graphics g = Graphics.FromImage(bmp))
            {
                g.Clear(Color.Black);
                for (int r = 0; r < matrix.Rows; r++)
                    for (int c = 0; c < matrix.Columns; c++)
                        using (SolidBrush b = new SolidBrush(matrix[r, c]))
                            g.FillRectangle(b, c * (cellWidth + gap), r * (cellHeight + gap), cellWidth, cellHeight);
            }
            return bmp;
        }

        /// <summary>
        /// Draws the radix as concentric rings of pie segments (ring 0 in the centre) on a
        /// bitmap of width x height with margin pixels around it; with borders the segments get
        /// thin dark outlines.
        /// </summary>
        public static Bitmap CreateBitmapFromRadix(this Radix radix, Color background, int width, int height, int margin, bool borders)
        {
            Bitmap bmp = new Bitmap(Math.Max(1, width), Math.Max(1, height));
            using (Graphics g = Graphics.FromImage(bmp))
            {
                g.Clear(background);
                g.SmoothingMode = SmoothingMode.AntiAlias;
                int rings = radix.Rings;
                if (rings == 0) return bmp;
                float size = Math.Max(1, Math.Min(bmp.Width, bmp.Height) - 2 * margin);
                float cx = bmp.Width / 2f, cy = bmp.Height / 2f;
                float ringWidth = size / 2f / rings;
                using (Pen pen = new Pen(Color.FromArgb(64, 64, 64), 1))
                {
                    // Outer rings first, so each inner ring covers the middle of the one outside it.
                    for (int r = rings - 1; r >= 0; r--)
                    {
                        float radius = ringWidth * (r + 1);
                        RectangleF rect = new RectangleF(cx - radius, cy - radius, radius * 2, radius * 2);
                        int segments = radix[r];
                        double offset = r < radix.AngleOffsets.Length ? radix.AngleOffsets[r] : 0;
                        for (int s = 0; s < segments; s++)
                        {
                            float start = (float)(offset - 90 + 360.0 * s / segments);
                            float sweep = 360f / segments;
                            using (SolidBrush b = new SolidBrush(radix[r, s]))
                                g.FillPie(b, rect.X, rect.Y, rect.Width, rect.Height, start, sweep);
                            if (borders)
                                g.DrawPie(pen, rect.X, rect.Y, rect.Width, rect.Height, start, sweep);
                        }
                    }
                }
            }
            return bmp;
        }
    }
}
