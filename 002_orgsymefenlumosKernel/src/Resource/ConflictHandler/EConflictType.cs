namespace org.symefen.lumos.Kernel.Resource.ConflictHandler {
    /// <summary>
    /// The kind of a conflict found while loading a project.
    /// </summary>
    public enum EConflictType {
        /// <summary>
        /// An item the project refers to doesn't exist.
        /// </summary>
        ItemMissing
    }
}
