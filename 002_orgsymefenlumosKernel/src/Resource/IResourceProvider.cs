using System.Collections.ObjectModel;

namespace org.symefen.lumos.Kernel.Resource {
    /// <summary>
    /// Supplies data resources that the kernel makes itself (e.g. preview images of effects).
    /// </summary>
    public interface IResourceProvider {
        string Name { get; }
        bool existsResource(EResourceDataType type, string nameOrID);
        /// <summary>
        /// May be null when the provider can't list its resources.
        /// </summary>
        ReadOnlyCollection<LumosDataMetadata> allResources(EResourceDataType type);
        byte[] loadResource(EResourceDataType type, string nameOrID);
    }
}
