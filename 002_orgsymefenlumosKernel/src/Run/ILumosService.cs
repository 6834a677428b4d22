namespace org.symefen.lumos.Kernel.Run {
    /// <summary>
    /// Marks a service that the KernelRunManager starts and stops.
    /// </summary>
    public interface ILumosService : IService {
    }
}
