using System;
using System.Drawing;
using System.Linq;

namespace org.symefen.lumos.Kernel.PropertyType
{
    /// <summary>
    /// A pixel matrix value: Rows x Columns colours indexed [row, column], black when created. A
    /// matrix marked Empty carries no picture, only its size.
    /// </summary>
    [Serializable]
    public class Matrix : IMatrix
    {
        private readonly Color[,] _colors;

        private Matrix(int rows, int columns)
        {
            if (rows < 0) throw new ArgumentOutOfRangeException(nameof(rows));
            if (columns < 0) throw new ArgumentOutOfRangeException(nameof(columns));
            _colors = new Color[rows, columns];
            for (int r = 0; r < rows; r++)
                for (int c = 0; c < columns; c++)
                    _colors[r, c] = Color.Black;
        }

        public int Rows => _colors.GetLength(0);

        public int Columns => _colors.GetLength(1);

        public bool Empty { get; set; }

        public Color this[int row, int column]
        {
            get { return _colors[row, column]; }
            set { _colors[row, column] = value; }
        }

        /// <summary>
        /// A copy of the colours, [row, column].
        /// </summary>
        public Color[,] ColorArray => (Color[,])_colors.Clone();

        Matrix IMatrix.Unwrap()
        {
            return this;
        }

        public static Matrix FromBounds(int rows, int columns)
        {
            return new Matrix(rows, columns);
        }

        public static Matrix FromColor(int rows, int columns, Color color)
        {
            Matrix m = new Matrix(rows, columns);
            for (int r = 0; r < rows; r++)
                for (int c = 0; c < columns; c++)
                    m._colors[r, c] = color;
            return m;
        }

        public static Matrix FromColors(Color[,] colors)
        {
            Matrix m = new Matrix(colors.GetLength(0), colors.GetLength(1));
            Array.Copy(colors, m._colors, colors.Length);
            return m;
        }

        /// <summary>
        /// source resized to rows x columns: cells outside source are black, cells outside the
        /// new size are cut off.
        /// </summary>
        public static Matrix FromMatrix(int rows, int columns, Matrix source)
        {
            Matrix m = new Matrix(rows, columns) { Empty = source.Empty };
            for (int r = 0; r < Math.Min(rows, source.Rows); r++)
                for (int c = 0; c < Math.Min(columns, source.Columns); c++)
                    m._colors[r, c] = source._colors[r, c];
            return m;
        }

        /// <summary>
        /// The part of rows x columns cells from (row, column); cells beyond this matrix are
        /// black.
        /// </summary>
        public Matrix Submatrix(int row, int column, int rows, int columns)
        {
            Matrix m = new Matrix(rows, columns) { Empty = Empty };
            for (int r = 0; r < rows; r++)
                for (int c = 0; c < columns; c++)
                    if (row + r >= 0 && row + r < Rows && column + c >= 0 && column + c < Columns)
                        m._colors[r, c] = _colors[row + r, column + c];
            return m;
        }

        /// <summary>
        /// Combines two matrices cell by cell and channel by channel with blend (a's channel,
        /// b's channel); without blend b is laid over a. With sizeOfFirst the result has a's size,
        /// otherwise the larger size of both; missing cells count as black. The result is empty
        /// only if both are.
        /// </summary>
        public static Matrix Merge(Matrix a, Matrix b, bool sizeOfFirst, Func<byte, byte, byte> blend)
        {
            int rows = sizeOfFirst ? a.Rows : Math.Max(a.Rows, b.Rows);
            int columns = sizeOfFirst ? a.Columns : Math.Max(a.Columns, b.Columns);
            Matrix m = new Matrix(rows, columns) { Empty = a.Empty && b.Empty };
            for (int r = 0; r < rows; r++)
                for (int c = 0; c < columns; c++)
                {
                    Color ca = r < a.Rows && c < a.Columns ? a._colors[r, c] : Color.Black;
                    Color cb = r < b.Rows && c < b.Columns ? b._colors[r, c] : Color.Black;
                    m._colors[r, c] = blend == null ? cb : Color.FromArgb(blend(ca.R, cb.R), blend(ca.G, cb.G), blend(ca.B, cb.B));
                }
            return m;
        }

        /// <summary>
        /// Blends one colour onto every cell (colour channel, cell channel); without blend the
        /// colour tints the cells (channels multiplied), so a white pattern takes the colour.
        /// </summary>
        public static Matrix Merge(Color color, Matrix matrix, Func<byte, byte, byte> blend)
        {
            Matrix m = new Matrix(matrix.Rows, matrix.Columns) { Empty = matrix.Empty };
            Func<byte, byte, byte> f = blend ?? ((x, y) => (byte)(x * y / 255));
            for (int r = 0; r < m.Rows; r++)
                for (int c = 0; c < m.Columns; c++)
                {
                    Color cell = matrix._colors[r, c];
                    m._colors[r, c] = Color.FromArgb(f(color.R, cell.R), f(color.G, cell.G), f(color.B, cell.B));
                }
            return m;
        }

        /// <summary>
        /// Every channel scaled by factor and clamped to 0..255.
        /// </summary>
        public static Matrix operator *(Matrix matrix, double factor)
        {
            Matrix m = new Matrix(matrix.Rows, matrix.Columns) { Empty = matrix.Empty };
            Func<byte, int> f = x => (int)Math.Max(0, Math.Min(255, Math.Round(x * factor)));
            for (int r = 0; r < m.Rows; r++)
                for (int c = 0; c < m.Columns; c++)
                {
                    Color cell = matrix._colors[r, c];
                    m._colors[r, c] = Color.FromArgb(f(cell.R), f(cell.G), f(cell.B));
                }
            return m;
        }

        public Matrix Clone()
        {
            Matrix m = FromColors(_colors);
            m.Empty = Empty;
            return m;
        }

        /// <summary>
        /// One bitmap pixel per cell.
        /// </summary>
        public Bitmap ToBitmap()
        {
            Bitmap bmp = new Bitmap(Math.Max(1, Columns), Math.Max(1, Rows));
            for (int r = 0; r < Rows; r++)
                for (int c = 0; c < Columns; c++)
                    bmp.SetPixel(c, r, _colors[r, c]);
            return bmp;
        }

        public override bool Equals(object obj)
        {
            Matrix other = obj as Matrix;
            return other != null && other.Empty == Empty && other.Rows == Rows && other.Columns == Columns
                && _colors.Cast<Color>().Zip(other._colors.Cast<Color>(), (x, y) => x.ToArgb() == y.ToArgb()).All(c => c);
        }

        public override int GetHashCode()
        {
            return Rows * 397 ^ Columns;
        }

        public override string ToString()
        {
            return "Matrix " + Rows + "x" + Columns + (Empty ? " (empty)" : string.Empty);
        }
    }
}
