/*
 * Singleton resource manager that routes resource reads, writes, existence checks and listings to
 * a file-based backend datastore. It keeps a per-resource "UserImported" flag in a project
 * metadata tree. The tree is created at initialize, replaced on loadProject by the stored metadata
 * resource or a fresh tree, written back on saveProject when it has children, and set to null on
 * closeProject. For UniverseConfigDocument and DeskLampXMLDocument data, plain File resources
 * flagged as user-imported and accepted by the extension filter count as such documents when the
 * datastore has none. Other misses fall back to the base class. File handles wrap backend handles
 * and allow only the access they were opened with.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using org.symefen.lumos.Kernel.AssemblyScan;
using org.symefen.lumos.Kernel.Input.v2.Persistence;
using org.symefen.lumos.Kernel.Naming;
using org.symefen.lumos.Kernel.Plugin;
using org.symefen.lumos.Kernel.PropertyType;
using org.symefen.lumos.Kernel.PropertyType.Converter;
using org.symefen.lumos.Kernel.Resource.Datastore;
using org.symefen.lumos.Kernel.Resource.Interceptor;
using org.symefen.lumos.Kernel.Resource.Serializer;
using org.symefen.lumos.Kernel.Run;
using org.symefen.lumos.Kernel.Scene.Fanning;
using org.symefen.lumos.Kernel.Settings;
using LumosLIB.Tools;
using org.symefen.lumos.Kernel.Resource;

namespace org.symefen.lumos.Kernel.Resource
{
    public sealed class ResourceManager : AbstractResourceManager, ILumosManager, IManager, ILumosService, IService, IProjectResourceManager
    {   
        /// <summary>
        /// Created eagerly with the class; getInstance always returns this one object.
        /// </summary>
        private static readonly ResourceManager instance = new ResourceManager();

        /// <summary>
        /// Name of the managed resource that stores the per-resource flags inside the project.
        /// </summary>
        private static readonly LumosResourceMetadata projectResourceMetadataFile = new LumosResourceMetadata("ProjectResourceMetadata.xml", ELumosResourceType.Managed);
        
        private IBackendDatastore localDatastore;
        /// <summary>
        /// A value of 0 means the block size has not yet been read from settings.
        /// </summary>
        private int _blocksize = 0;
        private readonly ResourceExtensionFilter filter = ResourceExtensionFilter.CreateDefault();
        /// <summary>
        /// Root "Resources" tree holding one child per resource name; null after closeProject or
        /// when loading the stored metadata returned null, and then flag reads and writes do
        /// nothing.
        /// </summary>
        private LumosResource resourceMetadataProject;

        private ResourceManager()
        {
            LocalDatastore = new FileBackendDatastore(this);
        }

        public static ResourceManager getInstance()
        {
            return instance;
        }

        #region ResourceManager
        
        protected override IEnumerable<ResourceBundleBag> ResourceBundles
        {
            get
            {
                // A single bundle taken from this class's own assembly.
                yield return new ResourceBundleBag("org.symefen.lumos.Properties.Resources", GetType().Assembly, new string[0]);
            }
        }

        protected override String StartupPath
        {
            get { return AbstractRunManager<ILumosManager, ILumosService>.StartupPath; }
        }

        IBackendDatastore LocalDatastore
        {
            get { return localDatastore; }
            set { localDatastore = value; }
        }
        
        public override Int32 FileHandleBlocksize
        {
            get
            {
                // Any cached value below 4096, including the initial 0, triggers a settings lookup
                // with a default of 128 KiB, and the result is raised to at least 4 KiB. For
                // example, a setting of 1024 gives 4096, and no setting gives 131072. Once a value
                // of 4096 or more is cached, the setting is not read again.
                if (_blocksize < 4 * 1024) _blocksize = Math.Max(4 * 1024, SettingsManager.getInstance().getUnregisteredSetting(ESettingsType.application, "RUN.RESOURCE_BLOCKSIZE", 128 * 1024));
                return _blocksize;
            }
        }

        public override String getTempResourceFilepath()
        {
            // The base class supplies the file name; the datastore supplies the folder.
            String resourceName = base.getTempResourceFilename();
            String folder = LocalDatastore.getTempResourceFolder();
            String resourceFile = Path.Combine(folder, resourceName);
            return resourceFile;
        }

        protected override IFileHandle openReadFileHandle(EResourceType type, LumosResourceMetadata name)
        {
            // Each handle gets a fresh GUID string as its identifier.
            String subhandle = Guid.NewGuid().ToString();
            return new FileHandle(subhandle, EResourceAccess.READ, LocalDatastore.openReadHandle(type, name));
        }

        protected override IFileHandle openWriteFileHandle(EResourceType type, LumosResourceMetadata name)
        {
            String subhandle = Guid.NewGuid().ToString();
            // The flag is recorded before the backend handle is opened, so it stays set even if
            // opening throws.
            SetResourceMetadata(name.Name, "UserImported", name.UserImported);
            return new FileHandle(subhandle, EResourceAccess.WRITE, LocalDatastore.openWriteHandle(type, name));
        }

        public override Boolean existsResource(EResourceType type, LumosResourceMetadata name)
        {
            return LocalDatastore.existsResource(type, name);
        }

        protected override Boolean existsResourceInternal(EResourceDataType type, String name)
        {
            // A datastore hit wins; the fallbacks run only on a miss.
            if (LocalDatastore.existsResource(type, name)) return true;

            // The fallback needs all of these: one of the two document types, a recorded flag of
            // true, a name the filter accepts, and an existing plain File resource of that name.
            if ((type == EResourceDataType.UniverseConfigDocument || type == EResourceDataType.DeskLampXMLDocument))
            {
                bool b;
                if (TryGetResourceMetadata(name, "UserImported", out b) && b)
                {
                    if (filter.IsValid(name, type))
                    {
                        // only adhere settings import for UnivserConfigDocuments for a plain file resource, not for project resources
                        if (existsResource(EResourceType.File, new LumosResourceMetadata(name, ELumosResourceType.File)))
                        {
                            return true;
                        }
                    }
                }
            }

            // Everything else is left to the base class.
            return base.existsResourceInternal(type, name);
        }

        public override ReadOnlyCollection<LumosResourceMetadata> allResources(EResourceType type)
        {
            // A null listing becomes an empty list. The loop then writes the recorded flag onto
            // the metadata objects that are returned.
            ReadOnlyCollection<LumosResourceMetadata> list = LocalDatastore.allResources(type) ?? new List<LumosResourceMetadata>().AsReadOnly();

            foreach (LumosResourceMetadata metadata in list)
            {
                bool b;
                if (TryGetResourceMetadata(metadata.Name, "UserImported", out b)) metadata.UserImported = b;
            }
            return list;
        }

        protected override IEnumerable<LumosDataMetadata> allResourcesInternal(EResourceDataType type)
        {
            // Null entries and entries with empty names are dropped.
            IEnumerable<LumosDataMetadata> list = LumosTools.NullToEmpty(LocalDatastore.allResources(type)).NotNull().Where(c => !String.IsNullOrEmpty(c.Name));

            switch (type)
            {
                case EResourceDataType.UniverseConfigDocument:
                    // User-imported files that pass the filter are added as data metadata; Union
                    // drops entries equal to ones the datastore already listed.
                    IEnumerable<LumosResourceMetadata> rlist = filter.Filter(allResources(EResourceType.File).Where(c => c.UserImported), type, c => c.Name);

                    list = list.Union(rlist.Select(c => LumosDataMetadata.FromResourceMetadata(c, true)));
                    break;
                case EResourceDataType.DeskLampXMLDocument:
                    IEnumerable<LumosResourceMetadata> xlist = filter.Filter(allResources(EResourceType.File).Where(c => c.UserImported), type, c => c.Name);

                    list = list.Union(xlist.Select(c => LumosDataMetadata.FromResourceMetadata(c, true)));
                    break;
            }
            return list;
        }

        protected override IEnumerable<LumosDataMetadata> diffResourcesInternal(EResourceDataType type, bool compareContent)
        {
            IEnumerable<LumosDataMetadata> list = LumosTools.NullToEmpty(LocalDatastore.diffResources(type, compareContent)).NotNull().Where(c => !String.IsNullOrEmpty(c.Name));
            return list;
        }

        public override Boolean deleteResourceReference(EResourceDataType type, String name)
        {
            return LocalDatastore.deleteResourceReference(type, name);
        }

        public override LumosResource loadResource(EResourceAccess access, EResourceType type, ELoadFlags flags, LumosResourceMetadata name)
        {
            // Only logged; the load still proceeds.
            if (!IsStarted && name.Type == ELumosResourceType.Managed) log.Debug("Loading Resource when Service is not Started. ManagedTree may not get loaded: {0}", name.Name);

            log.Debug("Loading Resource {0}, Type {1}, Content {2}, Flags {3}", name.Name, type, name.Type, flags);

            LumosResource result = LocalDatastore.loadResource(type, flags, name);
            if (result != null)
            {
                bool b;
                // Overlays the project's recorded flag on the loaded resource when one exists.
                if (TryGetResourceMetadata(result.Name, "UserImported", out b)) result.UserImported = b;
            }
            return result;
        }

        protected override byte[] loadResourceInternal(EResourceDataType type, EResourceSource source, String name)
        {
            log.Debug("Loading Resource {0}, Type {1}", name, type);
            byte[] data = LocalDatastore.loadResource(type, source, name);
            // Datastore bytes win; the fallbacks below run only when it returns null.
            if (data != null) return data;

            if (type == EResourceDataType.FileBytestream)
            {
                try
                {
                    // For FileBytestream the name is used as a filesystem path.
                    // FileShare.ReadWrite allows reading a file that another process holds open
                    // for writing. A read failure is logged and returns null without the base
                    // fallback, while a missing file falls through to the base class.
                    if (System.IO.File.Exists(name))
                    {
                        using (FileStream stream = new FileStream(name, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                        {
                            using (MemoryStream mem = new MemoryStream())
                            {
                                stream.CopyStream(mem);
                                return mem.ToArray();
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    log.Warn("Unable to Read File {0}: {1}", ex, name, ex.Message);
                    return null;
                }
            }
            else if ((type == EResourceDataType.UniverseConfigDocument || type == EResourceDataType.DeskLampXMLDocument))
            {
                bool b;
                if (TryGetResourceMetadata(name, "UserImported", out b) && b)
                {
                    if (filter.IsValid(name, type))
                    {
                        // The raw bytes of the plain File resource; if it or its data is null, the
                        // base class is tried.
                        LumosResource resource = LocalDatastore.loadResource(EResourceType.File, ELoadFlags.NONE, new LumosResourceMetadata(name, ELumosResourceType.File));
                        if (resource != null && resource.RawData != null) return resource.RawData;
                    }
                }
            }

            return base.loadResourceInternal(type, source, name);
        }

        protected override String saveResourceInternal(EResourceType type, LumosResource data)
        {
            // The size is logged only for File content; other content logs -1.
            log.Debug("Saving Resource {0}, Type {1}, Content {2}, Size {3}", data.Name, type, data.Type, data.Type == ELumosResourceType.File ? data.RawData.Length : -1);

            // The flag is recorded before the datastore save.
            SetResourceMetadata(data.Name, "UserImported", data.UserImported);
            return LocalDatastore.saveResource(type, data);
        }

        protected override Boolean saveResourceInternal(EResourceDataType type, String name, Byte[] data)
        {
            log.Debug("Saving Resource {0}, Type {1}, Size {2}", name, type, data.Length);
            return LocalDatastore.saveResource(type, name, data);
        }

        bool IProjectResourceManager.loadProject(String filename, LumosIOContext context)
        {
            bool loaded = LocalDatastore.loadProject(filename, context);
            // Metadata is read only after the datastore has accepted the project, so it comes from
            // the newly loaded project.
            if (loaded) LoadProjectResources();
            return loaded;
        }

        private void LoadProjectResources()
        {
            if (existsResource(EResourceType.File, projectResourceMetadataFile))
            {
                // If loadResource returns null here, the tree stays null until the next project
                // load.
                resourceMetadataProject = loadResource(EResourceAccess.READ_WRITE, EResourceType.File, projectResourceMetadataFile);
            }
            else
            {
                resourceMetadataProject = new LumosResource(projectResourceMetadataFile.Name, new ManagedTreeItem("Resources"));
            }
        }

        void IProjectResourceManager.closeProject(LumosIOContext context)
        {
            resourceMetadataProject = null;
            LocalDatastore.closeProject(context);
        }

        bool IProjectResourceManager.saveProject(String filename, LumosIOContext context)
        {
            // The metadata resource is saved into the datastore first, so it is present when the
            // project itself is written.
            SaveProjectResources();
            return LocalDatastore.saveProject(filename, context);
        } 
        
        private void SaveProjectResources()
        {
            // A tree without children is not saved.
            if (resourceMetadataProject != null && resourceMetadataProject.ManagedData != null && resourceMetadataProject.ManagedData.Children.Count > 0) saveResource(EResourceType.File, resourceMetadataProject);
        }

        /// <summary>
        /// Registered with NamingManager as "ResourceManager"; it ignores its arguments and returns
        /// this manager. lookupResource, registered as "Resource", always returns null.
        /// </summary>
        private object lookupResourceManager(String[] parts, int pointer)
        {
            return this;
        }

        private Object lookupResource(String[] parts, int pointer)
        {
            return null;
        }

        /// <summary>
        /// Does nothing without a tree; the first flag for a resource creates a child named after
        /// it.
        /// </summary>
        private void SetResourceMetadata<T>(String resourceName, String dataName, T value)
        {
            if (resourceMetadataProject != null && resourceMetadataProject.ManagedData != null)
            {
                ManagedTreeItem child = resourceMetadataProject.ManagedData.GetChild(resourceName);
                if (child != null) child.setValue(dataName, value);
                else
                {
                    ManagedTreeItem val = new ManagedTreeItem(resourceName);
                    val.setValue(dataName, value);
                    resourceMetadataProject.ManagedData.AddChild(val);
                }
            }
        }

        /// <summary>
        /// Returns false with default(T) when there is no tree, no child of that name, or no value
        /// of type T under dataName.
        /// </summary>
        private bool TryGetResourceMetadata<T>(String resourceName, String dataName, out T value)
        {
            if (resourceMetadataProject != null && resourceMetadataProject.ManagedData != null)
            {
                ManagedTreeItem child = resourceMetadataProject.ManagedData.GetChild(resourceName);
                if (child != null && child.hasValue<T>(dataName))
                {
                    value = child.getValue<T>(dataName);
                    return true;
                }
            }

            value = default(T);
            return false;
        }

        /// <summary>
        /// Order: base initialization, serializers, assembly listener, naming mappings, a fresh
        /// metadata tree, datastore initialization, then the icon interceptor.
        /// </summary>
        void IManager.initialize()
        {
            initializeManager();
            registerResourceSerializer(new PropertyContextSerializer());
            registerResourceSerializer(new GraphSerializer());
            AssemblyManager.getInstance().registerAssemblyListener(this);
            NamingManager.getInstance().registerMapping("Resource", lookupResource);
            NamingManager.getInstance().registerMapping("ResourceManager", lookupResourceManager);
            // Gives flag writes a tree even before any project is loaded.
            resourceMetadataProject = new LumosResource(projectResourceMetadataFile.Name, new ManagedTreeItem("Resources"));
            LocalDatastore.initialize();
            
            this.registerResourceInterceptor(new DDFLibIconReplacementInterceptor(this));
        }

        void IManager.shutdown()
        {
            // Shutdown runs roughly in reverse of initialize: the datastore first, then the naming
            // mappings and the assembly listener, then the base manager.
            LocalDatastore.shutdown();
            NamingManager.getInstance().deregisterMapping("Resource");
            NamingManager.getInstance().deregisterMapping("ResourceManager");
            AssemblyManager.getInstance().deregisterAssemblyListener(this);
            shutdownManager();
        }

        bool IManager.IsInitialized
        {
            get
            {
                return base.IsInitialized;
            }
        }

        /// <summary>
        /// Managers this manager depends on; a new list is built on every read.
        /// </summary>
        ReadOnlyCollection<System.Type> IManager.ManagerDependencies
        {
            get
            {
                List<System.Type> dependents = new List<System.Type>();
                dependents.Add(typeof(KernelRunManager));
                dependents.Add(typeof(NamingManager));
                dependents.Add(typeof(AssemblyManager));
                return dependents.AsReadOnly();
            }
        }

        #endregion

        #region LumosService

        void IService.startService()
        {
            startService();
        }

        void IService.stopService()
        {
            stopService();
        }

        string IService.ServiceName
        {
            get
            {
                return base.ServiceName;
            }
        }

        bool IService.IsStarted
        {
            get
            {
                return base.IsStarted;
            }
        }

        /// <summary>
        /// Services this service depends on; also rebuilt on every read.
        /// </summary>
        ReadOnlyCollection<System.Type> IService.ServiceDependencies
        {
            get
            {
                List<Type> deps = new List<Type>();
                deps.Add(typeof(PluginManager));
                deps.Add(typeof(FannedValueManager));
                deps.Add(typeof(ConverterManager));
                deps.Add(typeof(SettingsManager));
                return deps.AsReadOnly();
            }
        }

        #endregion

        #region FileHandle

        /// <summary>
        /// Pairs a backend handle with a GUID identifier and the access it was opened with; both
        /// the identifier and the backend handle must be non-null.
        /// </summary>
        private class FileHandle : IFileHandle
        {
            private readonly string handle;
            private readonly EResourceAccess access;
            private readonly IBackendHandle backendHandle;

            public FileHandle(string handle, EResourceAccess access, IBackendHandle backendHandle)
            {
                if (handle == null) throw new ArgumentNullException("handle");
                if (backendHandle == null) throw new ArgumentNullException("backendHandle");
                this.handle = handle;
                this.access = access;
                this.backendHandle = backendHandle;
            }

            public EResourceType Type
            {
                get { return backendHandle.Type; }
            }

            public LumosResourceMetadata Name
            {
                get { return backendHandle.Name; }
            }

            public string Handle
            {
                get { return handle; }
            }

            public EResourceAccess Access
            {
                get { return access; }
            }

            public void Write(byte[] data)
            {
                // Access is compared for equality, so any access other than WRITE throws
                // InvalidOperationException.
                if (Access == EResourceAccess.WRITE) backendHandle.Write(data);
                else throw new InvalidOperationException();
            }

            public byte[] Read(int length)
            {
                // Likewise, any access other than READ throws.
                if (Access == EResourceAccess.READ) return backendHandle.Read(length);
                else throw new InvalidOperationException();
            }

            public void Dispose()
            {
                // Disposing forwards to the backend handle, which is not shared with any other
                // FileHandle.
                backendHandle.Dispose();
            }
        }

        #endregion
    }
}
