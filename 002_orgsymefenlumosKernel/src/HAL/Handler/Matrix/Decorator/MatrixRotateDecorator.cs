/*
 * Presents a wrapped matrix turned by a number of quarter turns without copying cells: each read
 * maps the requested cell back to a cell of the wrapped matrix. Unwrap and Empty pass straight
 * through.
 */
using System;
using System.Drawing;

namespace org.symefen.lumos.Kernel.HAL.Handler.Matrix.Decorator
{
    internal class MatrixRotateDecorator : PropertyType.IMatrix
    {
        private readonly int _quarters;
        private readonly PropertyType.IMatrix _member;

        public MatrixRotateDecorator(int quarters, PropertyType.IMatrix member)
        {
            if (member == null) throw new ArgumentNullException(nameof(member));
            _member = member;
            // Quarter turns are reduced with LumosTools.Mod by 4; a result of 0 falls through the
            // switch and reads the same cell.
            _quarters = global::LumosLIB.Tools.LumosTools.Mod(quarters, 4);
        }

        public PropertyType.Matrix Unwrap() => _member.Unwrap();

        /// <summary>
        /// Odd turn counts swap the dimensions.
        /// </summary>
        public int Rows => (_quarters % 2 != 0) ? _member.Columns : _member.Rows;
        public int Columns => (_quarters % 2 != 0) ? _member.Rows : _member.Columns;

        public bool Empty => _member.Empty;
        public System.Drawing.Color this[int row, int col]
        {
            get
            {
                var effectiveRow = row;
                var effectiveCol = col;

                // Example for a member with 2 rows and 3 columns, which reads as 3 by 2 after one
                // turn: case 1 maps (0,0) to member (1,0), and case 3 maps (0,0) to member (0,2).
                // Case 2 uses this wrapper's Rows and Columns, which equal the member's because
                // the turn count is even.
                switch (_quarters)
                {
                    case 3:
                        effectiveCol = _member.Columns - 1 - row;
                        effectiveRow = col;
                        break;
                    case 2:
                        effectiveRow = Rows - 1 - row;
                        effectiveCol = Columns - 1 - col;
                        break;
                    case 1:
                        effectiveCol = row;
                        effectiveRow = _member.Rows - 1 - col;
                        break;
                }

                return _member[effectiveRow, effectiveCol];
            }
        }
    }
}
