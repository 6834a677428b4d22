namespace org.symefen.lumos.Kernel.HAL.Handler.Matrix
{
    /// <summary>
    /// A patched device takes one pixel of the matrix (its colour) or a sub-matrix (its own matrix).
    /// </summary>
    public enum EPatchType
    {
        SinglePixel,
        Matrix
    }
}
