namespace org.symefen.lumos.Kernel.Executor
{
    /// <summary>
    /// Curve from an executor's fader position to its value.
    /// </summary>
    public enum EExecutorFaderType
    {
        NONE = 0,
        LINEAR,
        LOGARITHMIC
    }
}
