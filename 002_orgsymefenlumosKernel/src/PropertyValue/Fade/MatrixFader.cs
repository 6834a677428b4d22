/*
 * Fades matrices cell by cell, clamping each weighted sum to the byte range.
 */
using org.symefen.lumos.Kernel.PropertyType;
using LumosLIB.Tools;

namespace org.symefen.lumos.Kernel.PropertyValue.Fade
{
    public class MatrixFader : AbstractFader<Matrix>
    {
        protected override object fade (Matrix startValue, Matrix endValue, double percentStart, double percentEnd)
        {
            // An empty side is treated as all zero, so the other matrix is just scaled by its own
            // weight.
            if (startValue.Empty)
                return endValue * percentEnd;
            if (endValue.Empty)
                return startValue * percentStart;

            return Matrix.Merge (startValue, endValue, false, (a, b) => (byte)((a * percentStart + b * percentEnd).Limit (byte.MinValue, byte.MaxValue)));
        }
    }
}
