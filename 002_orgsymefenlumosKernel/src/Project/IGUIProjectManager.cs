namespace org.symefen.lumos.Kernel.Project
{
    /// <summary>
    /// The part of the project manager the GUI uses.
    /// </summary>
    public interface IGUIProjectManager
    {
        /// <summary>
        /// True while a project is loaded and not closed.
        /// </summary>
        bool IsProjectLoaded { get; }
    }
}
