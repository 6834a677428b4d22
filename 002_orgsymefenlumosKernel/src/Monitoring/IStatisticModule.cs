namespace org.symefen.lumos.Kernel.Monitoring {
    /// <summary>
    /// A statistic shown by the monitoring manager; sampled once per second.
    /// </summary>
    public interface IStatisticModule {
        string Name { get; }
        void Sample();
        string ToDisplayString();
    }
}
