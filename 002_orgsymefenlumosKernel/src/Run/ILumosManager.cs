namespace org.symefen.lumos.Kernel.Run {
    /// <summary>
    /// Marks a manager that the KernelRunManager initializes and shuts down.
    /// </summary>
    public interface ILumosManager : IManager {
    }
}
