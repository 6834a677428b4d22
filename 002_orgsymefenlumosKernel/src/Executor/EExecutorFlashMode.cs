namespace org.symefen.lumos.Kernel.Executor
{
    /// <summary>
    /// What an executor's flash and swop buttons do.
    /// </summary>
    public enum EExecutorFlashMode
    {
        NONE = 0,
        FADE,
        NO_FADE,
        ASSIGNED,
        TEMPO_TAP
    }
}
