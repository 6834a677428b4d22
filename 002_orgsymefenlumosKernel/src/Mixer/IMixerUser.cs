using org.symefen.lumos.Kernel.PropertyValue;

namespace org.symefen.lumos.Kernel.Mixer
{
    /// <summary>
    /// A value source that owns mixables; system users are marked separately from others.
    /// </summary>
    public interface IMixerUser : IValueSource
    {
        /// <summary>
        /// Specifies whether this is a system default user.
        /// </summary>
        bool IsSystemUser { get; }
    }
}
