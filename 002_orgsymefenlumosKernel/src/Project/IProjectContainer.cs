using org.symefen.lumos.Kernel.Resource;

namespace org.symefen.lumos.Kernel.Project
{
    /// <summary>
    /// A project resource container which can be lazy loaded, lateinitialized and saved on demand.
    /// </summary>
    public interface IProjectContainer
    {
        /// <summary>
        /// True if this container and its associated resource link contains unsaved changes.
        /// </summary>
        bool Dirty { get; }

        /// <summary>
        /// Content type for OSC interface.
        /// </summary>
        string Content { get; }

        /// <summary>
        /// The number of items in this container. Can be 0 if the container is in uninitialized state.
        /// </summary>
        int Count { get; }

        /// <summary>
        /// Metadata about this container.
        /// </summary>
        LumosResourceMetadata ResourceMetadata { get; }

        /// <summary>
        /// Save this container into an external object, ready for XML serialisation.
        /// </summary>
        LumosResource Save(LumosIOContext context);

        /// <summary>
        /// Load this container from an external object.
        /// </summary>
        void Load(LumosResource data, LumosIOContext context);

        /// <summary>
        /// Notify this container that the load process gets skipped.
        /// </summary>
        void Skip(LumosIOContext context);
    }
}
