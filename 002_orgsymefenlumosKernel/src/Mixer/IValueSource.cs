namespace org.symefen.lumos.Kernel.Mixer
{
    /// <summary>
    /// Whoever sets a value (a session, a scene list, the console...): it is named in the value's
    /// origin, and only an active source's values count.
    /// </summary>
    public interface IValueSource
    {
        string SourceID { get; }

        string Name { get; }

        bool Active { get; }
    }
}
