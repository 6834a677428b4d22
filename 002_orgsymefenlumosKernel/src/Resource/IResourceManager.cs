/*
 * Declares the kernel's resource store in two halves: stored resources, named by an EResourceType
 * and a LumosResourceMetadata and loaded as a LumosResource, and data resources, named by an
 * EResourceDataType and a plain string and passed as byte arrays. The register and deregister
 * methods plug in the parts that shape these calls: providers of generated data, serializers
 * looked up by type or name, listeners told of saves, and interceptors.
 */
using System;
using System.Collections.ObjectModel;
using org.symefen.lumos.Kernel.Resource.Interceptor;
using org.symefen.lumos.Kernel.Resource.Listener;
using org.symefen.lumos.Kernel.Resource.Serializer;

namespace org.symefen.lumos.Kernel.Resource {
    /// <summary>
    /// Loads, saves and lists the kernel's resources: stored resources (EResourceType) and data
    /// resources (EResourceDataType), and opens them as file handles.
    /// </summary>
    public interface IResourceManager {
        int FileHandleBlocksize { get; }
        string getTempResourceFilename();
        string getTempResourceFilepath();

        bool existsResource(EResourceType type, LumosResourceMetadata name);
        LumosResource loadResource(EResourceAccess access, EResourceType type, LumosResourceMetadata name);
        LumosResource loadResource(EResourceAccess access, EResourceType type, ELoadFlags flags, LumosResourceMetadata name);
        /// <summary>
        /// Returns where the resource was written (for stored files the full path), or null.
        /// </summary>
        string saveResource(EResourceType type, LumosResource data);
        ReadOnlyCollection<LumosResourceMetadata> allResources(EResourceType type);
        IFileHandle openFileHandle(EResourceAccess access, EResourceType type, LumosResourceMetadata name);

        /// <summary>
        /// Data resources; the overload with an EResourceSource names where the bytes are read
        /// from.
        /// </summary>
        bool existsResource(EResourceDataType type, string name);
        byte[] loadResource(EResourceDataType type, string name);
        byte[] loadResource(EResourceDataType type, EResourceSource source, string name);
        bool saveResource(EResourceDataType type, string name, byte[] data);
        ReadOnlyCollection<LumosDataMetadata> allResources(EResourceDataType type);
        ReadOnlyCollection<LumosDataMetadata> diffResources(EResourceDataType type, bool compareContent);
        bool deleteResourceReference(EResourceDataType type, string name);

        /// <summary>
        /// A provider answers the same data-resource questions (exists, list, load) for resources
        /// the kernel makes itself.
        /// </summary>
        void registerResourceProvider(IResourceProvider provider);
        void deregisterResourceProvider(IResourceProvider provider);
        void registerResourceSerializer(IResourceSerializer serializer);
        void deregisterResourceSerializer(IResourceSerializer serializer);
        IResourceSerializer getResourceSerializer(Type type);
        IResourceSerializer getResourceSerializer(string serializerName);
        void registerResourceListener(IResourceListener listener);
        void deregisterResourceListener(IResourceListener listener);
        /// <summary>
        /// Interceptor hooks take only data-resource arguments: they can replace the answer of
        /// existsResource and the name or source before a load.
        /// </summary>
        void registerResourceInterceptor(AbstractResourceInterceptor interceptor);
    }
}
