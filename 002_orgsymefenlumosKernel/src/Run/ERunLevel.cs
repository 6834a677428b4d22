namespace org.symefen.lumos.Kernel.Run {
    /// <summary>
    /// The lifecycle stage of the kernel, in the order it passes them.
    /// </summary>
    public enum ERunLevel {
        NONE,
        INITIALIZING,
        STARTING,
        RUNNING,
        SHUTDOWN,
        STOPPED
    }
}
