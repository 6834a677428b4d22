using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;


namespace org.symefen.lumos.Kernel.Resource.Datastore {
    /// <summary>
    /// Stores project resources in two families of overloads: raw bytes keyed by EResourceDataType
    /// and a name, and LumosResource objects keyed by EResourceType and metadata. Call initialize
    /// before any other member and shutdown last. loadProject only opens the project and reads its
    /// data later on demand, so the resource calls must not assume the data is already in memory.
    /// </summary>
    public interface IBackendDatastore {
        /// <summary>
        /// Gets the temp folder to store temporary resources during serialization. Local file system
        /// needed.
        /// </summary>
        /// <returns></returns>
        string getTempResourceFolder();

        /// <summary>
        /// Checks if a resource exists in the project
        /// </summary>
        /// <param name="type"></param>
        /// <param name="name"></param>
        /// <returns></returns>
        bool existsResource(EResourceDataType type, string name);

        /// <summary>
        /// Returns a list of all metadata for resources available in the project
        /// </summary>
        /// <param name="type"></param>
        /// <returns></returns>
        ReadOnlyCollection<LumosDataMetadata> allResources(EResourceDataType type);

        /// <summary>
        /// Loads a resource into the project
        /// </summary>
        /// <param name="type"></param>
        /// <param name="name"></param>
        /// <returns></returns>
        byte[] loadResource(EResourceDataType type, EResourceSource source, string name);

        /// <summary>
        /// Stores a resource into the project
        /// </summary>
        /// <param name="type"></param>
        /// <param name="name"></param>
        /// <param name="data"></param>
        /// <returns></returns>
        bool saveResource(EResourceDataType type, string name, byte[] data);

        /// <summary>
        /// Returns a list of resources available in the project directory but not in the project
        /// </summary>
        /// <param name="type"></param>
        /// <param name="compareContent">Whether to load project resources to compare file content or not</param>
        /// <returns></returns>
        ReadOnlyCollection<LumosDataMetadata> diffResources(EResourceDataType type, bool compareContent);

        /// <summary>
        /// Checks if an resourece already exists
        /// </summary>
        /// <param name="type"></param>
        /// <param name="name"></param>
        /// <returns></returns>
        bool existsResource(EResourceType type, LumosResourceMetadata name);

        /// <summary>
        /// Returns all loaded resources
        /// </summary>
        /// <param name="type"></param>
        /// <returns></returns>
        ReadOnlyCollection<LumosResourceMetadata> allResources(EResourceType type);

        /// <summary>
        /// Loads a ressource with metadata
        /// </summary>
        /// <param name="type"></param>
        /// <param name="name"></param>
        /// <returns></returns>
        LumosResource loadResource(EResourceType type, ELoadFlags flags, LumosResourceMetadata name);

        /// <summary>
        /// Saves a resource
        /// </summary>
        /// <param name="type"></param>
        /// <param name="name"></param>
        /// <param name="data"></param>
        /// <returns></returns>
        string saveResource(EResourceType type, LumosResource data);

        /// <summary>
        /// Returns a readhandle for the resource.
        /// </summary>
        /// <param name="resourceResourceMetadata"></param>
        /// <returns></returns>
        IBackendHandle openReadHandle(EResourceType type, LumosResourceMetadata name);

        /// <summary>
        /// Returns a handle to write the resource.
        /// </summary>
        /// <param name="resourceResourceMetadata"></param>
        /// <returns></returns>
        IBackendHandle openWriteHandle(EResourceType type, LumosResourceMetadata name);

        /// <summary>
        /// Initializes the backend at startup.
        /// </summary>
        void initialize();

        /// <summary>
        /// Shuts down the backend at LUMOS shutdown
        /// </summary>
        void shutdown();

        /// <summary>
        /// Returns a list of all project resource file names without their path and extensions
        /// </summary>
        IEnumerable<string> ProjectResources { get; }

        /// <summary>
        /// Returns a list of serialized resources of the project
        /// </summary>
        IEnumerable<string> SerializedProjectResources { get; }

        /// <summary>
        /// Saves the project to the given name and resets state.
        /// </summary>
        /// <param name="filename"></param>
        bool saveProject(String filename, LumosIOContext context);

        /// <summary>
        /// Closes the project and removes content as proposed by context.
        /// </summary>
        bool closeProject(LumosIOContext context);

        /// <summary>
        /// Loads project into backend without importing any data. The backend has to
        /// use deferred loading.
        /// </summary>
        /// <param name="filename"></param>
        bool loadProject(string filename, LumosIOContext context);

        /// <summary>
        /// Deletes the resource (and dependent resources)
        /// </summary>
        /// <param name="type"></param>
        /// <param name="name"></param>
        /// <returns></returns>
        bool deleteResourceReference(EResourceDataType type, string name);
    }


    /// <summary>
    /// A streaming handle onto a single resource; dispose it to release the underlying storage.
    /// Check CanRead before Read and CanWrite before Write, because a handle from openReadHandle or
    /// openWriteHandle is made for one direction. Position advances by the number of bytes each
    /// call moves.
    /// </summary>
    public interface IBackendHandle : IDisposable {
        /// <summary>
        /// The type of the handle
        /// </summary>
        EResourceType Type { get; }

        /// <summary>
        /// Theh name of this handle
        /// </summary>
        LumosResourceMetadata Name { get; }

        /// <summary>
        /// True for handles from openReadHandle.
        /// </summary>
        bool CanRead { get; }
        /// <summary>
        /// True for handles from openWriteHandle.
        /// </summary>
        bool CanWrite { get; }

        /// <summary>
        /// The current readpos in this resource
        /// </summary>
        int Position { get; }

        /// <summary>
        /// Writes binary data and advances read pos.
        /// </summary>
        /// <param name="data"></param>
        void Write(byte[] data);

        /// <summary>
        /// Reads the given nubmer of bytes and advances the read pos.
        /// </summary>
        /// <param name="length"></param>
        /// <returns></returns>
        byte[] Read(int length);
    }
}
