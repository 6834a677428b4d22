namespace org.symefen.lumos.Kernel.Executor
{
    /// <summary>
    /// Intensity priority of an executor (kept in its configuration).
    /// </summary>
    public enum EExecutorIntensityPriority
    {
        NONE = 0
    }
}
