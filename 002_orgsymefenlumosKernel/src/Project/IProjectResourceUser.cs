using org.symefen.lumos.Kernel.Resource;

namespace org.symefen.lumos.Kernel.Project
{
    /// <summary>
    /// Base for a resource link owner. Containes methods for creating and removing containers.
    /// </summary>
    public interface IProjectResourceUser<T> where T : class, IProjectItem
    {
        /// <summary>
        /// Save a single item of the generic type to a managed tree item.
        /// </summary>
        /// <param name="item">The item to save</param>
        /// <param name="context">The IO context</param>
        ManagedTreeItem SaveItem(T item, LumosIOContext context);

        /// <summary>
        /// Load a single item of the generic type from a managed tree item.
        /// </summary>
        /// <param name="item">The the managed tree item from which to load.</param>
        /// <param name="context">The IO context</param>
        T LoadItem(ManagedTreeItem item, LumosIOContext context);

        /// <summary>
        /// Fill a newly created item with data from a saved tree item.
        /// </summary>
        /// <param name="newItem">The item to load.</param>
        /// <param name="item">The the managed tree item from which to load.</param>
        /// <param name="context">The IO context</param>
        bool FillItem(T newItem, ManagedTreeItem item, LumosIOContext context);

        /// <summary>
        /// Called before the loading process starts.
        /// </summary>
        void BeforeLoad();

        /// <summary>
        /// Called after the loading process is done.
        /// </summary>
        void AfterLoad();

        /// <summary>
        /// Called before the filling process starts.
        /// </summary>
        void BeforeFill();

        /// <summary>
        /// Called after the filling process is done.
        /// </summary>
        void AfterFill();

        /// <summary>
        /// Called when a project load process is skipped.
        /// </summary>
        void Skip();
    }
}
