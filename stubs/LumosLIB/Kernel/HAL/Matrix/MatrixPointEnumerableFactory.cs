// Stand-in for the maker's shared library (LumosLIB): the order in which a pixel matrix's channels are patched.
using System;
using System.Collections.Generic;
using System.Drawing;

namespace LumosLIB.Kernel.HAL.Matrix
{
    public static class MatrixPointEnumerableFactory
    {
        /// <summary>
        /// The points (X = column, Y = row) in patch order: 1 column by column, 2 column by column
        /// snaking (every other column upwards), 3 row by row, 4 row by row snaking.
        /// </summary>
        public static IEnumerable<Point> CreateEnumerable(int orderType, int columns, int rows)
        {
            switch (orderType)
            {
                case 1: return ColumnsFirst(columns, rows, false);
                case 2: return ColumnsFirst(columns, rows, true);
                case 3: return RowsFirst(columns, rows, false);
                case 4: return RowsFirst(columns, rows, true);
                default: throw new ArgumentOutOfRangeException(nameof(orderType), orderType, "ordertype must be 1 to 4");
            }
        }

        private static IEnumerable<Point> ColumnsFirst(int columns, int rows, bool snake)
        {
            for (int x = 0; x < columns; x++)
                for (int i = 0; i < rows; i++)
                    yield return new Point(x, snake && x % 2 == 1 ? rows - 1 - i : i);
        }

        private static IEnumerable<Point> RowsFirst(int columns, int rows, bool snake)
        {
            for (int y = 0; y < rows; y++)
                for (int i = 0; i < columns; i++)
                    yield return new Point(snake && y % 2 == 1 ? columns - 1 - i : i, y);
        }
    }
}
