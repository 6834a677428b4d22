namespace org.symefen.lumos.Kernel.Project
{
    /// <summary>
    /// An item stored in the project.
    /// </summary>
    public interface IProjectItem
    {
        /// <summary>
        /// True if this item has unsaved changes.
        /// </summary>
        bool Dirty { get; }
    }
}
