/*
 * Wraps a matrix and reverses its row order on read, so row 0 returns the member's last row; size,
 * Empty and Unwrap pass through.
 */
using System;
using System.Drawing;

namespace org.symefen.lumos.Kernel.HAL.Handler.Matrix.Decorator {
	internal class MirrorHorizontalDecorator : PropertyType.IMatrix
	{
        private readonly PropertyType.IMatrix _member;

        public MirrorHorizontalDecorator(PropertyType.IMatrix member)
        {
            if (member == null) throw new ArgumentNullException(nameof(member));
            _member = member;
        }

	    public int Rows => _member.Rows;
	    public int Columns => _member.Columns;

	    public bool Empty => _member.Empty;

        public PropertyType.Matrix Unwrap() => _member.Unwrap();

        public System.Drawing.Color this[int row, int col] {
            get {
                // With 4 rows, row 0 reads member row 3 and row 3 reads row 0; columns are
                // untouched.
                row = Rows - 1 - row;
                return _member[row, col];
            }
	    }
	}
}
