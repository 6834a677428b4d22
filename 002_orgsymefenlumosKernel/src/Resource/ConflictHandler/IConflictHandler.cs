namespace org.symefen.lumos.Kernel.Resource.ConflictHandler {
    /// <summary>
    /// Resolves a conflict found while loading a project.
    /// </summary>
    public interface IConflictHandler {
        void handleConflict(ConflictContext ctx);
    }
}
