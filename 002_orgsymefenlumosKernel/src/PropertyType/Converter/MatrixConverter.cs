/*
 * Flattens a matrix of colors into one vector, three values per cell in row-major order, using the
 * per-color helpers of the RGB base class. It stores (empty flag, rows, columns) in Tag because
 * the vector alone cannot tell its shape. The reverse needs that Tag, checks the vector length
 * against it and rebuilds the matrix cell by cell.
 */
using System;
using System.Drawing;
using org.symefen.lumos.Kernel.Exceptions;
using LumosLIB.Tools;

namespace org.symefen.lumos.Kernel.PropertyType.Converter {
    public class MatrixConverter : RGBColorConverter {

        public override TypeConverterContext convertToDoubleVector(Object value) {
            Matrix mat = value as Matrix;
            if (mat != null) {
                return getMatrix(mat);
            }
            throw new UnsupportedConvertionException("Value is no Matrix");
        }

        private TypeConverterContext getMatrix(Matrix mat) {
            // The length is rows × columns × 3 even for an empty matrix, whose vector stays all
            // zeros.
            var vector = new double[mat.Columns * mat.Rows * 3];
            if (!mat.Empty) {
                var pos = 0;
                Color[,] mat2 = mat.ColorArray;
                for (int row = 0; row < mat.Rows; row++) {
                    for (int column = 0; column < mat.Columns; column++) {
                        convertToDoubleVector(mat2[row, column], vector, pos);
                        // Cell (row, column) starts at (row × columns + column) × 3; in a 2×3
                        // matrix cell (1,2) starts at 15.
                        pos += 3;
                    }
                }
            }
            return new TypeConverterContext(vector, typeof (Matrix)) {Tag = Tuple.Create(mat.Empty, mat.Rows, mat.Columns)};
        }

        public override object convertFromDoubleVector(TypeConverterContext vector) {
            Tuple<bool, int, int> dimensions = vector.Tag as Tuple<bool, int, int>;
            if (dimensions != null && vector.ConvertedType == typeof (Matrix)) {
                int rows = dimensions.Item2;
                int columns = dimensions.Item3;
                var count = rows * columns * 3;
                // A 2×3 matrix needs exactly 18 values; any other length throws.
                if (vector.Value.Length != count) {
                    throw new UnsupportedConvertionException("Vector Cardinality != " + count);
                }
                // An empty source comes back as an empty matrix of the same bounds, and the values
                // are ignored.
                if (dimensions.Item1) {
                    var matrix = Matrix.FromBounds(rows, columns);
                    matrix.Empty = true;
                    return matrix;
                }
                var colors = new Color[rows, columns];
                var pos = 0;
                for (int row = 0; row < rows; row++) {
                    for (int column = 0; column < columns; column++) {
                        colors[row, column] = convertFromDoubleVector(vector.Value, pos);
                        pos += 3;
                    }
                }
                return Matrix.FromColors(colors);
            }
            throw new UnsupportedConvertionException("Type not Matrix or Size unknown");
        }

        public override Type[] SupportedTypes {
            get { return new[] {typeof(Matrix)}; }
        }
    }
}
