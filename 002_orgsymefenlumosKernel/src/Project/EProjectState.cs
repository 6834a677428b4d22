namespace org.symefen.lumos.Kernel.Project
{
    /// <summary>
    /// Life cycle of a project.
    /// </summary>
    public enum EProjectState
    {
        STOPPED = 0,
        LOADING,
        LOADED,
        CLOSING,
        CLOSED
    }
}
