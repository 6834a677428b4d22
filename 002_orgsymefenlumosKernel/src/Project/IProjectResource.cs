using org.symefen.lumos.Kernel.Resource;

namespace org.symefen.lumos.Kernel.Project
{
    /// <summary>
    /// A project resource owner.
    /// </summary>
    public interface IProjectResource
    {
        /// <summary>
        /// Get metadata about this project resource. The returned object contains allowed child elements, allowed attributes in the tree item etc.
        /// </summary>
        LumosResourceMetadata Metadata { get; }

        /// <summary>
        /// Tell the resource link to create a new container.
        /// </summary>
        IProjectContainer getNewProjectContainer(string projectId);

        /// <summary>
        /// Tell the resource link to remove a container.
        /// </summary>
        /// <param name="projectId">The ID of the container.</param>
        /// <param name="disposeItems">Whether to dispoe all the items in this container.</param>
        bool RemoveProjectContainer(string projectId, bool disposeItems);
    }
}
