using System.Drawing;

namespace org.symefen.lumos.Kernel.PropertyType
{
    /// <summary>
    /// Read view of a pixel matrix, indexed [row, column]; views (rotated, mirrored) wrap a
    /// Matrix, which Unwrap returns.
    /// </summary>
    public interface IMatrix
    {
        int Rows { get; }

        int Columns { get; }

        /// <summary>
        /// True for a matrix that carries no picture (it only tells the size).
        /// </summary>
        bool Empty { get; }

        Color this[int row, int column] { get; }

        Matrix Unwrap();
    }
}
