namespace org.symefen.lumos.Kernel.Master
{
    /// <summary>
    /// What the GUI sees of a parameter master.
    /// </summary>
    public interface IParameterMaster
    {
        string ID { get; }

        string Name { get; }

        uint Number { get; }
    }
}
