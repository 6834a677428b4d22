using org.symefen.lumos.Kernel.Project;

namespace org.symefen.lumos.Kernel.Resource {
    /// <summary>
    /// Persists through a ManagedTreeItem; load should read back what save wrote under the same
    /// context.
    /// </summary>
    public interface ILumosSaveable : IProjectItem {

        /// <summary>
        /// Saves the objects data in a managed tree item.
        /// </summary>
        /// <param name="item">The tree-item to store and save this object's properties</param>
        /// <param name="context">Spcifies the context used for serialization, which may direct the serializer to use or leave out certain data or features.</param>
        void saveToManagedTree(ManagedTreeItem item, LumosIOContext context);

        /// <summary>
        /// Loads the saved contnt of a ManagedTreeItem to this object.
        /// </summary>
        /// <param name="item">The content to restore</param>
        /// <param name="context">Spcifies the context used for serialization, which may direct the serializer to use or leave out certain data or features.</param>
        void loadFromManagedTree(ManagedTreeItem item, LumosIOContext context);
    }
}
