/*
 * Wraps a matrix and reverses its column order on read, so column 0 returns the member's last
 * column; size, Empty and Unwrap pass through.
 */
using System;
using System.Drawing;

namespace org.symefen.lumos.Kernel.HAL.Handler.Matrix.Decorator {
    internal class MirrorVerticalDecorator : PropertyType.IMatrix {
        private readonly PropertyType.IMatrix _member;

        public MirrorVerticalDecorator(PropertyType.IMatrix member) {
            if (member == null) throw new ArgumentNullException(nameof(member));
            _member = member;
        }

		public int Rows => _member.Rows;
		public int Columns => _member.Columns;

		public bool Empty => _member.Empty;

        public PropertyType.Matrix Unwrap() => _member.Unwrap();

        public System.Drawing.Color this[int row, int col] {
            get {
                // With 5 columns, column 0 reads member column 4 and column 4 reads column 0; rows
                // are untouched.
                col = Columns - 1 - col;
                return _member[row, col];
            }
        }
    }
}
