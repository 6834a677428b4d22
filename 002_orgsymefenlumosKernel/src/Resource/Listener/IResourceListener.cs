namespace org.symefen.lumos.Kernel.Resource.Listener {
    /// <summary>
    /// Told when a resource was saved (or emptied).
    /// </summary>
    public interface IResourceListener {
        void resourceChanged(EResourceType type, LumosResourceMetadata meta);
    }
}
