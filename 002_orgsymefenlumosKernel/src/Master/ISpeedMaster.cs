namespace org.symefen.lumos.Kernel.Master
{
    /// <summary>
    /// What the GUI sees of a speed master.
    /// </summary>
    public interface ISpeedMaster
    {
        string ID { get; }

        string Name { get; }

        uint Number { get; }
    }
}
