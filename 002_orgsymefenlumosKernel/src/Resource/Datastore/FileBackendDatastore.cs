/*
 * Stores kernel resources in two places: a project held in memory, which is saved to and loaded
 * from a ZIP file, and files under the user's profile or startup folder. Reads look in the project
 * or in storage first, depending on the source flag. Listings merge both places and the typed
 * candidate folders, then run duplicate filters. Saving a project writes every project resource
 * and each referenced stored resource into a temporary ZIP with a CRC list, checks the archive and
 * then copies it to the target. Loading clears the project, renames legacy entry paths, extracts
 * each entry and compares it against the stored CRC.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using LumosLIB.Kernel.Log;
using System.Collections.ObjectModel;
using LumosLIB.Tools;
using org.symefen.lumos.Kernel.HAL.Affinity;
using org.symefen.lumos.Kernel.Resource.Filter;
using org.symefen.lumos.Kernel.Run;
using static LumosLIB.Tools.LumosTools;
using ICSharpCode.SharpZipLib.Checksum;
using ICSharpCode.SharpZipLib.Zip;

namespace org.symefen.lumos.Kernel.Resource.Datastore {
    /// <summary>
    /// File-system backend. Project resources live in the base class's in-memory project store.
    /// Everything else goes through the file access helper, which is rooted in the kernel profile
    /// path and can fall back to the startup path.
    /// </summary>
    internal class FileBackendDatastore : AbstractBackendDatastore {
        /// <summary>
        /// Wraps the base log with ReLogCount set to uint.MaxValue, and is used for the frequent
        /// debug lines written while listing resources.
        /// </summary>
        private readonly ILumosLog singleLog;

        /// <summary>
        /// Name of the ZIP entry that holds one "path HEXCRC" line per resource written into a
        /// saved project.
        /// </summary>
        private const string CHECKSUM_FILENAME = "checksum.sfv";

        /// <summary>
        /// Converts between raw XML bytes and managed trees, both when loading and saving resources
        /// and inside the file access helper.
        /// </summary>
        private readonly Xml2ManagedTreeConverter converter;
        /// <summary>
        /// Resolves profile paths and performs every storage read, write, existence check and
        /// listing used here.
        /// </summary>
        private readonly FileAccessUtil fau;

        /// <summary>
        /// Maps resource path to whether it holds a managed tree (cache)
        /// </summary>
        private readonly Dictionary<string, bool> _isManagedTreeCache = new Dictionary<string, bool>();

        /// <summary>
        /// This list will be cleared if a new project is created or loaded. It contains a list of names of
        /// resources which are loaded from storage the first time to include them into a project.
        /// </summary>
        private readonly HashSet<Pair<EResourceDataType, string>> fromStorageLoadedResources = new HashSet<Pair<EResourceDataType, string>>();

        /// <summary>
        /// This list contains all filenames of resources to save local in storage! Everything else is project based.
        /// </summary>
        private readonly HashSet<string> localStoredFiles = new HashSet<string>();

        /// <summary>
        /// Serialises project save, load and close, so the project store is not changed while it is
        /// being zipped or refilled.
        /// </summary>
        private readonly object saveLoadProjectLock = new object();
        /// <summary>
        /// Removes device images that duplicate others by checksum. It only runs when a listing had
        /// to merge entries from more than one candidate path.
        /// </summary>
        private readonly ResourceChecksumDuplicateFilter deviceImageFilter;
        /// <summary>
        /// Applies to every icon listing, whether or not secondary paths added entries.
        /// </summary>
        private readonly ResourceChecksumDuplicateFilter iconFilter;
        /// <summary>
        /// Applies to DDF listings only when a secondary path added entries.
        /// </summary>
        private readonly DDFVendorModelModeFilter ddfFilter;

        /// <summary>
        /// Created lazily the first time a legacy "Devices" or "Icons" entry is renamed while
        /// loading a project. It is then reused for the rest of the datastore's life.
        /// </summary>
        private DDFLibImageReplacementMap _ddfLibMap;
        private readonly IResourceManager _resourceManager;

        /// <summary>
        /// Builds the helpers that depend on the resource manager. The file access helper resolves
        /// resources by loading them project first, then storage. When the correlation mode has the
        /// CPU_GPU bit set, the two saved correlation file names are registered so that writes to
        /// them go to the startup path rather than the profile.
        /// </summary>
        public FileBackendDatastore(IResourceManager resourceManager) : base(resourceManager) {
            if (resourceManager == null) throw new ArgumentNullException("resourceManager");
            _resourceManager = resourceManager;
            // A ReLogCount of uint.MaxValue lets the decorator repeat a message as often as the
            // counter allows, so repeated listings keep logging.
            singleLog = new SingleLogDecorator(log) { ReLogCount = uint.MaxValue };
            converter = new Xml2ManagedTreeConverter(resourceManager);
            // The startup path is passed as a function, so it is read each time it is needed
            // instead of being fixed at construction.
            fau = new KernelFileAccessUtil(FileDatasourceConstants.LUMOS_PROFILE_PATH_KERNEL, converter, () => KernelRunManager.StartupPath) {
                LoadResourceFunction = r => loadResource(r, EResourceSource.FRONTEND_THEN_BACKEND, out bool fromStorage)
            };
            deviceImageFilter = new ResourceChecksumDuplicateFilter(resourceManager, EResourceDataType.DEVICE_IMAGES);
            iconFilter = new ResourceChecksumDuplicateFilter(resourceManager, EResourceDataType.ICONS);
            ddfFilter = new DDFVendorModelModeFilter(resourceManager);

            // Bitwise test: any shared bit with CPU_GPU enables local storage of both correlation
            // files.
            if ((KernelRunManager.getInstance().CorrelationMode & ECorrelationMode.CPU_GPU) != 0) {
                localStoredFiles.Add(CorrelationRepository.SAVED_CORRELATION_FILE_GPU.Name);
                localStoredFiles.Add(CorrelationRepository.SAVED_CORRELATION_FILE_CPU.Name);
            }
        }

        /// <summary>
        /// Returns the absolute temp folder: the profile path combined with the relative temp path
        /// for an empty name.
        /// </summary>
        public override string getTempResourceFolder() {
            string relativePath = FileDatasourceConstants.getRelativePath(EResourceType.Temp, string.Empty, false);
            string localfiles = fau.getAppProfilePath();
            string profilePath = Path.Combine(localfiles, relativePath);

            return profilePath;
        }

        /// <summary>
        /// Project resources are read through a stream backed by the project store's read and
        /// finish callbacks. Other resources are opened from whichever file the helper reports in
        /// use, and null is returned when it finds none.
        /// </summary>
        public override IBackendHandle openReadHandle(EResourceType type, LumosResourceMetadata name) {
            string relativePath = FileDatasourceConstants.getRelativePath(type, name.Name, false);
            if (type == EResourceType.Project) {
                Stream projectStream = new FileBackendResourceStream(relativePath, ReadFromProjectResource, FinishProjectResourceRead);
                return new FileBackendHandle(type, name, projectStream, this, relativePath, EResourceAccess.READ);
            } else {
                // The handle still records the unresolved relative path, not the file that was
                // actually opened.
                string usedRelativePath = fau.getUsedFilenameForRead(relativePath);
                if (usedRelativePath != null) {
                    FileStream test = System.IO.File.OpenRead(usedRelativePath);
                    return new FileBackendHandle(type, name, test, this, relativePath, EResourceAccess.READ);
                } else return null;
            }
        }

        /// <summary>
        /// Write handles for project resources stream into the project store. Other resources are
        /// created as new files, which truncates any existing file, under the profile folder or,
        /// for registered local files, under the startup path.
        /// </summary>
        public override IBackendHandle openWriteHandle(EResourceType type, LumosResourceMetadata name) {
            string relativePath = FileDatasourceConstants.getRelativePath(type, name.Name, false);
            if (type == EResourceType.Project) {
                // Always remove to not leave left overs
                RemoveProjectResource(relativePath);
                // direkt hinzufügen, da auch leere Daten gespeichert werden können
                AddProjectResource(relativePath);
                // FinalizeProjectResource is passed as the close callback, so data is only
                // committed to the project entry when the stream is closed.
                Stream projectStream = new FileBackendResourceStream(relativePath, WriteToProjectResource, FinalizeProjectResource);
                return new FileBackendHandle(type, name, projectStream, this, relativePath, EResourceAccess.WRITE);
            } else {
                string fileName = Path.GetFileName(relativePath);
                bool saveInLocalStore = localStoredFiles.Contains(fileName);

                string localAppData = fau.getAppProfilePath();
                // A registered local file still goes to the profile folder when the startup path
                // is null or empty.
                string fullPath = saveInLocalStore && !String.IsNullOrEmpty(KernelRunManager.StartupPath)
                    ? Path.Combine(KernelRunManager.StartupPath, relativePath)
                    : Path.Combine(localAppData, relativePath);

                var directory = Path.GetDirectoryName(fullPath);
                // Directory.Create does not create missing parents itself, so the folder chain is
                // made first.
                if (!Directory.Exists(directory)) Directory.CreateDirectory(directory);
                FileStream test = System.IO.File.Create(fullPath);
                return new FileBackendHandle(type, name, test, this, relativePath, EResourceAccess.WRITE);
            }
        }

        /// <summary>
        /// A null relative path means the type has no location, so the resource is reported
        /// missing. A resource requested as a managed tree must also parse as one; otherwise it
        /// counts as absent even if the file exists.
        /// </summary>
        public override bool existsResource(EResourceType type, LumosResourceMetadata name) {
            string relativePath = FileDatasourceConstants.getRelativePath(type, name.Name, false);
            if( relativePath == null ) return false;
            bool exists = existsResource(relativePath);
            if (exists && name.Type == ELumosResourceType.MANAGED_TREE) exists &= fau.IsManagedTree(relativePath);
            return exists;
        }

        /// <summary>
        /// True when any of the candidate paths for the type and name exists in the project or in
        /// storage. An empty candidate list gives false.
        /// </summary>
        protected override bool existsResourceInternal(EResourceDataType type, string name) {
            string[] relativePath = FileDatasourceConstants.getRelativePath(type, name);
            if (relativePath.NotEmpty())
                return relativePath.Any(existsResource);
            else return false;
        }

        /// <summary>
        /// Project is checked first, so storage is only probed when the project lacks the path.
        /// </summary>
        private bool existsResource(string relativePath) {
            return existsResourceInProject(relativePath) || existsResourceInStorage(relativePath);
        }

        /// <summary>
        ///     Checks if a Resource exists in the current Project.
        /// </summary>
        /// <param name="relativePath"> Backend Relative Filename </param>
        /// <returns> true if the named resource exists </returns>
        protected virtual bool existsResourceInProject(string relativePath) {
            return HasProjectResource(relativePath);
        }

        /// <summary>
        ///     Checks if a Resource exists in the local storage.
        /// </summary>
        /// <param name="relativePath"> Backend Relative Filename </param>
        /// <returns> true if the named resource exists </returns>
        protected virtual bool existsResourceInStorage(string relativePath) {
            return fau.existsResourceInFile(relativePath);
        }

        /// <summary>
        /// Lists one folder. The Project type lists project entries only, ManagedTree lists both
        /// project and storage, and every other type lists storage only. Each name is tagged as a
        /// managed tree or a byte array, and the result of that probe is cached per path.
        /// </summary>
        public override ReadOnlyCollection<LumosResourceMetadata> allResources(EResourceType type) {
            string relativePath = FileDatasourceConstants.getRelativePath(type, string.Empty, false);
            if (relativePath != null) {
                bool files = false;
                bool metadata = false;
                switch (type) {
                    case EResourceType.Project:
                        files = true;
                        break;
                    case EResourceType.ManagedTree:
                        files = metadata = true;
                        break;
                    default:
                        metadata = true;
                        break;
                }

                // The two flags map to includeProject and includeStorage. The null type means
                // entries are named by file name, not DDF-relative subpath.
                List<LumosDataMetadata> result = allResources(relativePath, files, metadata, null);

                var list = new List<LumosResourceMetadata>();
                foreach (LumosDataMetadata r in result) {
                    LumosResourceMetadata n = null;
                    bool isManagedTree;
                    string resourcePath = Path.Combine(relativePath, r.Name);
                    // Probing means parsing the file, so the answer is cached. saveResource clears
                    // the entry for the path it writes so the cache cannot go stale after a save.
                    if (!_isManagedTreeCache.TryGetValue(resourcePath, out isManagedTree)) {
                        isManagedTree = fau.IsManagedTree(resourcePath);
                        _isManagedTreeCache[resourcePath] = isManagedTree;
                    }
                    if (isManagedTree) n = new LumosResourceMetadata(r.Name, ELumosResourceType.MANAGED_TREE);
                    else n = new LumosResourceMetadata(r.Name, ELumosResourceType.GENERIC_BYTE_ARRAY);
                    n.ChangeDate = r.ChangeDate;
                    n.FileSize = r.FileSize;

                    list.Add(n);
                }
                return list.AsReadOnly();
            } else return null;
        }

        /// <summary>
        /// Merges project and storage across every candidate path for the type, with filters
        /// applied.
        /// </summary>
        protected override IEnumerable<LumosDataMetadata> allResourcesInternal(EResourceDataType type) {
            return allResourcesInternalFromAllPaths(type, includeProject: true, includeStorage: true);
        }

        /// <summary>
        /// Returns resources present both in the project and in storage, using LumosDataMetadata
        /// equality for Intersect. With compareContent, entries whose project bytes equal their
        /// storage bytes are dropped, so only real differences remain.
        /// </summary>
        protected override IEnumerable<LumosDataMetadata> diffResourcesInternal(EResourceDataType type, bool compareContent) {
            List<LumosDataMetadata> projectResources = allResourcesInternalFromAllPaths(type, includeProject: true, includeStorage: false)
                .ToListIfRequired(LumosTools.EToCollectionBehaviour.AlwaysCopy);
            List<LumosDataMetadata> storageResources = allResourcesInternalFromAllPaths(type, includeProject: false, includeStorage: true)
                .ToListIfRequired(LumosTools.EToCollectionBehaviour.AlwaysCopy);

            // Both sides go through the same name filter before intersecting, so a filtered name
            // can never show up as a difference.
            filter.FilterList(projectResources, type, c => c.Name);
            filter.FilterList(storageResources, type, c => c.Name);

            var matching = storageResources.Intersect(projectResources).ToList();

            if (compareContent) {
                int index;
                // Walks backwards so that RemoveAt never shifts an index that has not been visited
                // yet.
                for (index = matching.Count - 1; index >= 0; index--) {
                    LumosDataMetadata e = matching[index];
                    // The two source orders force the project copy and the storage copy
                    // respectively, whenever both exist.
                    byte[] projectData = loadResourceInternal(type, EResourceSource.FRONTEND_THEN_BACKEND, e.Name);
                    byte[] storageData = loadResourceInternal(type, EResourceSource.BACKEND_THEN_FRONTEND, e.Name);

                    if (projectData.EqualsContent(storageData)) matching.RemoveAt(index);
                }
            }

            return matching;
        }

        /// <summary>
        /// Loads all resources or resource paths, independent of type.
        /// </summary>
        /// <param name="type"></param>
        /// <param name="includeProject"></param>
        /// <param name="includeStorage"></param>
        /// <returns></returns>
        private IEnumerable<LumosDataMetadata> allResourcesInternalFromAllPaths(EResourceDataType type, bool includeProject, bool includeStorage) {
            string[] relativePaths = FileDatasourceConstants.getRelativePath(type, "");
            if (relativePaths.NotEmpty()) {
                int index;
                List<LumosDataMetadata> ret;
                // Starts at -1 because the loop pre-increments. With paths [A, B, C], where A is
                // empty and B has entries, the loop stops at index 1 with B's list. If every path
                // is empty, it stops on the last path with an empty list.
                index = -1;
                while (
                    //  noting found
                    (
                            (ret = allResources(relativePaths[++index], includeProject, includeStorage, type)).Empty()
                            // but still paths left
                            && index < relativePaths.Length - 1
                    )
                ) {
                    /* while loop until something is found
                     * this should include the general DDFLib path
                     */
                }
                // DDFs are flagged as user DDFs when the base list came from the user DDF folder.
                // Later appended entries inherit the flag, since the flag is set on the list
                // before they are added.
                if (type == EResourceDataType.DDF) {
                    var isUser = Equals(FileDatasourceConstants.USER_DDF_FOLDER, relativePaths[index]);
                    ret.ForEach(c => c.IsUserDDF = isUser);
                }


                // load all other remaining paths
                bool addedFromOtherPaths = false;
                // Continues after the base path. In the [A, B, C] example only C is scanned, and
                // only entries not already in the list are added.
                for (++index; index < relativePaths.Length; ++index)
                    foreach (LumosDataMetadata lumosDataMetadata in allResources(relativePaths[index], includeProject, includeStorage, type).Where(c => !ret.Contains(c))) {
                        ret.Add(lumosDataMetadata);
                        addedFromOtherPaths = true;
                    }

                if (singleLog.IsDebugEnabled) singleLog.Debug($"Found {ret.Count} resources of type {type} in Project and all paths [{relativePaths.Implode(", ", false)}]. Now filtering.");

                filter.FilterList(ret, type, c => c.Name);

                // Icons are checked for checksum duplicates on every listing. The DDF and device
                // image filters only run when a later path actually contributed entries.
                if (type == EResourceDataType.ICONS) {
                    iconFilter.FilterList(ret);
                }

                if (addedFromOtherPaths) {
                    switch (type) {
                        case EResourceDataType.DDF:
                            ddfFilter.FilterList(ret);
                            break;
                        case EResourceDataType.DEVICE_IMAGES:
                            deviceImageFilter.FilterList(ret);
                            break;
                    }
                }

                if (singleLog.IsDebugEnabled) singleLog.Debug($"Returning {ret.Count} resources of type {type} in Project and all paths [{relativePaths.Implode(", ", false)}].");
                // Returned as read-only, so callers cannot change the filtered list.
                return ret.AsReadOnly();
            } else return null;
        }

        /// <summary>
        /// Lists one relative folder from the project, storage or both. When both are included,
        /// project entries come first and storage entries are appended only if not already
        /// contained, so project entries win on equality. Neither flag gives an empty list.
        /// </summary>
        private List<LumosDataMetadata> allResources(string relativePath, bool includeProject, bool includeStorage, EResourceDataType? type) {
            bool isDDF = type == EResourceDataType.DDF;
            if (includeProject && !includeStorage) {
                List<LumosDataMetadata> ret = allResourcesInProject(relativePath, isDDF);
                if (singleLog.IsDebugEnabled) singleLog.Debug($"Returning {ret.Count} resources of type {type} in Project.");
                return ret;
            } else if (includeStorage && !includeProject) {
                var list = allResourcesInStorage(relativePath).ToListIfRequired(LumosTools.EToCollectionBehaviour.AlwaysCopy);
                if (singleLog.IsDebugEnabled) singleLog.Debug($"Returning {list.Count} resources of type {type} in path [{relativePath}].");
                return list;
            } else if (includeProject & includeStorage) {
                List<LumosDataMetadata> ret = allResourcesInProject(relativePath, isDDF);
                if (singleLog.IsDebugEnabled) singleLog.Debug($"Found {ret.Count} resources of type {type} in Project.");
                List<LumosDataMetadata> saved = allResourcesInStorage(relativePath).ToListIfRequired(LumosTools.EToCollectionBehaviour.AlwaysCopy);
                if (singleLog.IsDebugEnabled) singleLog.Debug($"Found {saved.Count} resources of type {type} in path [{relativePath}].");
                foreach (LumosDataMetadata oldIcon in saved.Where(c => !ret.Contains(c))) ret.Add(oldIcon);
                if (singleLog.IsDebugEnabled) singleLog.Debug($"Returning {ret.Count} resources of type {type} in Project and path [{relativePath}].");
                return ret;
            } else return new List<LumosDataMetadata>();
        }

        /// <summary>
        /// Selects project entries whose path starts with the folder. DDFs keep their path below
        /// the folder, other types keep only the file name. For example, folder X with entry
        /// X/V/m.xml becomes "V/m.xml" for DDFs and "m.xml" otherwise. Entries whose derived name
        /// is empty are skipped.
        /// </summary>
        protected virtual List<LumosDataMetadata> allResourcesInProject(string relativePath, bool isDDF) {
            var projectDDFs =
                from o in ProjectResourcesInternal
                where o.Left.StartsWith(relativePath)
                let name = !isDDF ? Path.GetFileName(o.Left) : o.Left.Replace(relativePath + Path.DirectorySeparatorChar, "")
                where !string.IsNullOrEmpty(name)
                let projectResourceLength = GetProjectResourceLength(o.Left)
                select new LumosDataMetadata(name, o.Right, projectResourceLength) { IsProjectFile = true };

            return projectDDFs.ToList();
        }

        protected virtual IEnumerable<LumosDataMetadata> allResourcesInStorage(string relativePath) {
            return fau.allResourcesInStorage(relativePath);
        }

        /// <summary>
        /// Project resources come only from the project store. Other types look in the project
        /// first, then storage. Managed trees are parsed, and any converter errors are attached to
        /// the returned resource. Returns null when the type has no path or no data is found.
        /// </summary>
        public override LumosResource loadResource(EResourceType type, ELoadFlags flags, LumosResourceMetadata name) {
            string relativePath = FileDatasourceConstants.getRelativePath(type, name.Name, false);
            if (relativePath != null) {
                bool fromFileSystem;
                byte[] rawData;
                if (type == EResourceType.Project) rawData = LoadResourceFromProject(relativePath);
                else rawData = loadResource(relativePath, EResourceSource.FRONTEND_THEN_BACKEND, out fromFileSystem);

                if (rawData != null) {
                    switch (name.Type) {
                        case ELumosResourceType.MANAGED_TREE:
                            IEnumerable<IOError> errors;
                            ManagedTreeItem managedTree = converter.GenerateManagedTree(rawData, flags, out errors);
                            var ret = new LumosResource(name.Name, managedTree);
                            if( errors != null) errors.ForEach(c => ret.PushIOError(c));
                            return ret;
                        default:
                            return new LumosResource(name.Name, rawData);
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Tries each candidate path in order and returns the first hit. When that hit came from
        /// storage, the type and name are recorded in the set of storage-loaded resources, which a
        /// successful project load clears.
        /// </summary>
        protected override byte[] loadResourceInternal(EResourceDataType type, EResourceSource source, string name) {
            string[] relativePath = FileDatasourceConstants.getRelativePath(type, name);
            if (relativePath.Empty()) return null;
            foreach (var path in relativePath) {
                byte[] data = loadResource(path, source, out bool fromStorage);
                if (data != null) {
                    if (fromStorage) {
                        // Locked because several threads may load resources at once. The same lock
                        // guards clearing the set.
                        lock (fromStorageLoadedResources) {
                            fromStorageLoadedResources.Add(new Pair<EResourceDataType, string>(type, name));
                        }
                    }

                    return data;
                }
            }
            return null;
        }

        /// <summary>
        /// Saves only to the last candidate path, which may not be the one a later load picks
        /// first. Returns false only when the type has no candidate paths.
        /// </summary>
        protected override bool saveResourceInternal(EResourceDataType type, string name, byte[] data) {
            string[] relativePath = FileDatasourceConstants.getRelativePath(type, name);
            if (relativePath.Empty()) return false;
            string last = relativePath.Last();
            fau.saveResourceToFile(last, data);
            return true;
        }

        /// <summary>
        /// Resolves one relative path by source order. FRONTEND_THEN_BACKEND means project first,
        /// BACKEND_THEN_FRONTEND means storage first. fromStorage is true only when storage
        /// supplied the data. Any other source value is logged and throws ArgumentException.
        /// </summary>
        private byte[] loadResource(string relativePath, EResourceSource source, out bool fromStorage) {
            fromStorage = false;
            if (source == EResourceSource.FRONTEND_THEN_BACKEND) {
                if (existsResourceInProject(relativePath)) return LoadResourceFromProject(relativePath);
                else if (existsResourceInStorage(relativePath)) {
                    fromStorage = true;
                    return loadResourceFromStorage(relativePath);
                }
            } else if (source == EResourceSource.BACKEND_THEN_FRONTEND) {
                if (existsResourceInStorage(relativePath)) {
                    fromStorage = true;
                    return loadResourceFromStorage(relativePath);
                } else if (existsResourceInProject(relativePath)) return LoadResourceFromProject(relativePath);
            } else {
                log.Error("Unknown Source Value: {0}", source);
                throw new ArgumentException("Unknown Source Value", "source");
            }
            return null;
        }

        protected virtual byte[] loadResourceFromStorage(string relativePath) {
            return fau.loadResourceFromFile(relativePath);
        }

        /// <summary>
        /// Serialises a managed tree through the converter, or wraps raw bytes, then stores the
        /// result in the project or in storage. Only storage saves return the helper's result;
        /// project saves, and serialisation that yields null, return null.
        /// </summary>
        public override string saveResource(EResourceType type, LumosResource data) {
            string relativePath = FileDatasourceConstants.getRelativePath(type, data.Name, false);
            MemoryStream d = null;
            switch (data.Type) {
                case ELumosResourceType.MANAGED_TREE:
                    d = converter.GenerateData(data.ManagedData);
                    break;
                default:
                    d = data.RawData.ToMS();
                    break;
            }

            if (d != null) {
                // The file's content changes, so its cached managed-tree answer is dropped before
                // writing.
                _isManagedTreeCache.Remove(relativePath);
                if (type == EResourceType.Project) {
                    saveResourceToProject(relativePath, d);
                    return null;
                } else {
                    return saveResourceToStorage(relativePath, d);
                }
            } else return null;
        }

        /// <summary>
        /// Registered local file names are passed through so the helper can place them under the
        /// startup path.
        /// </summary>
        protected virtual string saveResourceToStorage(string relativePath, Stream data) {
            string fileName = Path.GetFileName(relativePath);
            bool saveInLocalStore = localStoredFiles.Contains(fileName);

            return fau.saveResourceToFile(relativePath, data, saveInLocalStore);
        }

        /// <summary>
        /// Unlike openWriteHandle, zero-length data leaves no project entry, so an empty resource
        /// then does not exist in the project.
        /// </summary>
        protected virtual void saveResourceToProject(string relativePath, Stream data) {
            // Always remove to not leave left overs
            RemoveProjectResource(relativePath);
            // do not save empty files in project backend
            if (data.Length > 0) {
                AddProjectResource(relativePath);
                using (var projectStream = new FileBackendResourceStream(relativePath, WriteToProjectResource, FinalizeProjectResource))
                    data.CopyStream(projectStream);

            }
        }

        /// <summary>
        /// Resolves the file name against the profile path. A missing file is only logged as a
        /// warning and gives false.
        /// </summary>
        public override bool loadProject(string filename, LumosIOContext context) {
            string localAppData = fau.getAppProfilePath();
            string path = Path.Combine(localAppData, filename);
            if (System.IO.File.Exists(path)) {
                log.Debug("Loading Project {0}.", path);
                context.ActualMessage = "Reading File";
                Stream input = System.IO.File.OpenRead(path);
                return loadProject(path, input, context);
            } else {
                log.Warn("Unable to load Project {0}: File doesn't exist!", path);
            }
            return false;
        }

        /// <summary>
        /// Accepts the archive only if some entry name ends with the project XML file name. Any
        /// exception while reading is logged and gives false. After success, the storage-loaded set
        /// is cleared, because those resources now belong to the new project's baseline.
        /// </summary>
        private bool loadProject(string name, Stream inputStream, LumosIOContext context) {
            try {
                lock (saveLoadProjectLock) {
                    // Disposing the ZipFile ends its use of the input stream.
                    using (var project = new ZipFile(inputStream)) {
                        bool checkProject = project.OfType<ZipEntry>().Any(c => c.Name.EndsWith(FileDatasourceConstants.PROJECT_XML_FILENAME));
                        if (!checkProject) {
                            log.Warn("Project File {0} doesn't seam to be a valid project file!", name);
                            return false;
                        }
                        loadProjectZipFile(project, context);
                    }
                }
                lock (fromStorageLoadedResources) {
                    fromStorageLoadedResources.Clear();
                }
                log.Debug("Loading Project {0} successful", name);
                return true;
            } catch (Exception e) {
                log.Error("Error while loading Project File: {0}", e, name);
            }
            return false;
        }

        /// <summary>
        /// Creates the target folder if needed, then writes the validated project archive into a
        /// newly created file under the profile path.
        /// </summary>
        public override bool saveProject(string filename, LumosIOContext context) {
            string localAppData = fau.getAppProfilePath();
            string path = Path.Combine(localAppData, filename);
            string directory = Path.GetDirectoryName(path);
            if (!Directory.Exists(directory)) Directory.CreateDirectory(directory);
            using (Stream output = System.IO.File.Create(path)) {
                return saveProject(filename, output, context);
            }
        }

        /// <summary>
        /// Copies the validated temporary archive to the output in blocks and reports progress as
        /// output position over archive length. For example, 512 of 2048 bytes gives "25%".
        /// Afterwards it hands the temp path and an empty stream to the storage save, once the temp
        /// stream has been disposed.
        /// </summary>
        private bool saveProject(string name, Stream outputStream, LumosIOContext context) {
            context.ActualMessage = "Writing Projectfile";
            string tmppath;
            using (Stream input = saveProject(context, out tmppath)) {
                int bz2Buffer = ResourceManager.FileHandleBlocksize;
                var data = new byte[bz2Buffer];
                int size;
                while ((size = input.Read(data, 0, data.Length)) > 0) {
                    int val = (int)(outputStream.Position * 100 / input.Length);
                    context.ActualProgress = val + "%";
                    outputStream.Write(data, 0, size);
                }
            }
            saveResourceToStorage(tmppath, new byte[0].ToMS());
            return true;
        }

        /// <summary>
        /// Taking the project lock prevents clearing the project while a save or load is walking
        /// its entries.
        /// </summary>
        public override bool closeProject(LumosIOContext context) {
            lock (saveLoadProjectLock) {
                ClearProject();
            }
            return true;
        }

        /// <summary>
        /// Builds the project ZIP in a fresh temp file, tests it and returns the file stream
        /// rewound to the start. The caller owns that stream. On any exception the temp stream is
        /// disposed and the exception rethrown.
        /// </summary>
        private Stream saveProject(LumosIOContext context, out string tmppath) {
            string localAppData = fau.getAppProfilePath();
            tmppath = FileDatasourceConstants.getRelativePath(EResourceType.Temp, ResourceManager.getTempResourceFilename(), false);
            tmppath = Path.Combine(localAppData, tmppath);

            FileStream tmpFileStream = System.IO.File.Open(tmppath, System.IO.FileMode.Create, System.IO.FileAccess.ReadWrite);
            try {
            // IsStreamOwner is false so that closing the ZIP stream leaves the temp file open for
            // testing and returning.
            var projStream = new ZipOutputStream(tmpFileStream) {
                IsStreamOwner = false,
            };
            projStream.SetLevel(6); // medium compression

            Dictionary<string, long> checksums;
            IEnumerable<ResourceReference> unknown;

            lock (saveLoadProjectLock) {
                checksums = new Dictionary<string, long>();
                // Starts from every path in the project store. Paths that must come from storage
                // are removed from this set later.
                var projectResourcePaths = ProjectResourcesInternal.Select(c => c.Left).ToHashSet();
                var projectReferencesToLoadFromStorage = new HashSet<string>();

                // For each reference, the first existing storage path is taken from storage when
                // the reference prefers storage or the project lacks that path. Otherwise the
                // project copy is kept.
                foreach (ResourceReference resource in context.References) {
                    string[] paths = FileDatasourceConstants.getRelativePath(resource.Type, resource.Name);
                    if (paths.Empty()) continue;
                    foreach (var path in paths.Where(existsResourceInStorage)) {
                        if (resource.Source == EResourceSource.BACKEND_THEN_FRONTEND || !projectResourcePaths.Contains(path)) {
                            projectReferencesToLoadFromStorage.Add(path);
                            break;
                        }
                    }
                }

                // Ensures no path is written twice: paths fed from storage are no longer copied
                // from the project.
                projectResourcePaths.ExceptWith(projectReferencesToLoadFromStorage);

                foreach (string path in projectResourcePaths) {
                        long projectResourceLength = GetProjectResourceLength(path);

                        using (Stream input = new FileBackendResourceStream(path, ReadFromProjectResource, FinishProjectResourceRead) { InternalLength = projectResourceLength }) {
                            // The stream needs InternalLength set so that the progress calculation
                            // and the ZIP entry size use the project entry's length.
                            checksums[path] = CopyStreamToZipStream(path, input, projStream, context);
                        }
                    }

                // Storage reads that return null are silently left out, with no entry and no
                // checksum.
                foreach (string path in projectReferencesToLoadFromStorage) {
                    byte[] data = loadResourceFromStorage(path);
                    if (data != null) {
                        var checksum = CopyStreamToZipStream(path, data.ToMS(), projStream, context);
                        checksums[path] = checksum;
                    }
                }

                // Check for unknown resources in the References list
                unknown = context.References.Select(n => new {
                    n,
                    paths = FileDatasourceConstants.getRelativePath(n.Type, n.Name)
                })
                    // only include if paths are empty (no way to detect) or all paths are not contained and not loaded from disk (not has an entry in checksums or wasn't loaded from storage)
                    .Where(a => a.paths.Empty() || a.paths.All(path => !projectReferencesToLoadFromStorage.Contains(path) && !projectResourcePaths.Contains(path))).Select(a => a.n);
                // Materialised once so that the emptiness check and the log message do not re-run
                // the path lookups.
                unknown = unknown.ToHashSet();

                // A reference counts as unknown when its type gives no paths, or none of its paths
                // is in either set. It is only warned about and does not stop the save.
                if (unknown.NotEmpty()) {
                    log.Warn("Following Resources could not be saved in Project: {1}{0}", unknown.Implode(Environment.NewLine, false),
                        Environment.NewLine);
                }

                MemoryStream ms = new MemoryStream();
                var writer = new StreamWriter(ms);
                // Each line reads "path CRC" with the CRC in uppercase hex, matching the parser in
                // loadProjectZipFile.
                foreach (var p in checksums)
                    writer.Write(p.Key + " " + p.Value.ToString("X") + Environment.NewLine);
                writer.Flush();
                ms.Position = 0;
                CopyStreamToZipStream(CHECKSUM_FILENAME, ms, projStream, context);

                // Finish writes the ZIP central directory. Without it the archive could not be
                // tested or read.
                projStream.Finish();
                projStream.Close();
            }

            tmpFileStream.Position = 0;
            bool valid;
            using (var projFile = new ZipFile((Stream)tmpFileStream) { IsStreamOwner = false }) {
                // Tests every entry and reports progress as bytes tested over entry size. Each bad
                // entry is logged. Any failure raises an IOException, so an invalid archive is
                // never returned.
                valid = projFile.TestArchive(true,
                        TestStrategy.FindAllErrors, (status, message) => {
                            if (status.Entry != null) {
                                string name = Path.GetFileName(status.Entry.Name);
                                if (!status.EntryValid) {
                                    log.Warn("Error in ZIP File Entry {0}: {1}", name, message);
                                }
                                int val = (int)(status.BytesTested * 100 / status.Entry.Size);
                                context.SetMessageAndProgress("Validating " + name, val + "%");
                            }
                        });
                if (!valid) {
                    log.Error("Error when creating Project Zip File. File is not Valid!");
                    throw new IOException("Error when writing Project ZIP File");
                }
            }

            // Rewound again because testing moved the position, and the caller reads from the
            // start.
            tmpFileStream.Position = 0;

            return tmpFileStream;
            } catch {
                tmpFileStream.Dispose();
                throw;
            }
        }

        /// <summary>
        /// Writes one ZIP entry from the stream and returns its CRC-32. The checksum is seeded with
        /// the same constant as the check in loadProjectZipFile, so the two only need to agree with
        /// each other. An empty stream produces no entry and returns the value of the seed alone.
        /// </summary>
        private long CopyStreamToZipStream(string relativePath, Stream r, ZipOutputStream s, LumosIOContext context) {
            var checksum = new Crc32();
            checksum.Update(0xDEAD);
            var buffer = new byte[ResourceManager.FileHandleBlocksize];
            int size;
            if ((size = r.Read(buffer, 0, buffer.Length)) > 0) {
                // The entry size comes from r.Length, so the stream must support Length. The entry
                // time is the current local time.
                var entry = new ZipEntry(relativePath) { DateTime = DateTime.Now, Size = r.Length };
                s.PutNextEntry(entry);
                context.ActualMessage = "Compressing " + Path.GetFileName(relativePath);
                do {
                    int val = (int)(r.Position * 100 / r.Length);
                    context.ActualProgress = val + "%";
                    s.Write(buffer, 0, size);
                    checksum.Update(new ArraySegment<byte>(buffer, 0, size));
                } while ((size = r.Read(buffer, 0, buffer.Length)) > 0);
            }
            return checksum.Value;
        }

        /// <summary>
        /// Replaces the project with the archive's contents. It reads the CRC list, also recording
        /// each CRC under the renamed path, then extracts every other entry into the project store.
        /// CRC mismatches or missing CRCs are only logged as warnings.
        /// </summary>
        private void loadProjectZipFile(ZipFile project, LumosIOContext context) {
            ClearProject();
            int bz2Buffer = ResourceManager.FileHandleBlocksize;

            var checksums = new Dictionary<string, long>();
            ZipEntry entry = project.GetEntry(CHECKSUM_FILENAME);
            if (entry != null) {
                // Lines with fewer than two space-separated parts are ignored.
                foreach (var r in ReadLines(project.GetInputStream(entry)).Select(l => new { line = l, split = l.Split(' ') }).Where(r => r.split.Length >= 2)) {
                    string crc = r.split.Last();
                    // The name is everything before the last space. For example, "a b/c.xml 1F"
                    // has CRC "1F", and the line length 12 minus 1 minus 2 gives 9, so the name is
                    // "a b/c.xml". Names that contain spaces therefore survive.
                    string name = r.line.Substring(0, r.line.Length - 1 - crc.Length);
                    try {
                        checksums[name] = Convert.ToInt64(crc, 16);
                    } catch { }
                    string replacementName = ProcessFileNameOnLoadDueToOldVersionChanges(name);
                    // The replacement name only gets a CRC when no entry with that name has
                    // already recorded one.
                    if (replacementName != null && replacementName != name && !checksums.ContainsKey(replacementName)) {
                        try {
                            checksums[replacementName] = Convert.ToInt64(crc, 16);
                        } catch { }
                    }
                }
            } else log.Warn("Unable to load Checksum File!");

            foreach (ZipEntry e in project) {
                if (e.Name.Equals(CHECKSUM_FILENAME)) continue;
                var curChecksum = new Crc32();
                curChecksum.Update(0xDEAD);

                log.Debug("Loading Project ZipEntry {0}.", e.Name);

                // ZIP entry names use '/', which is converted to the platform separator so they
                // match project store paths and the checksum keys read above.
                string name = e.Name.Replace('/', Path.DirectorySeparatorChar);
                string newName = ProcessFileNameOnLoadDueToOldVersionChanges(name);
                // A null name means the entry is replaced by an existing DDF library resource, so
                // the entry is not loaded.
                if (newName == null) {
                    log.Info("Skipping loading File {0} as it is loaded from DDFLib now.", name);
                    continue;
                }
                // An entry already in the project is reloaded only when its name was not renamed.
                // A renamed legacy entry never overwrites a path that an earlier entry already
                // filled.
                if (HasProjectResource(newName)) {
                    if (name == newName) RemoveProjectResource(newName);
                    else continue;
                }
                AddProjectResource(newName);
                using (Stream input = project.GetInputStream(e)) {
                    using (Stream output = new FileBackendResourceStream(newName, WriteToProjectResource, FinalizeProjectResource)) {
                        var data = new byte[bz2Buffer];
                        int size;
                        context.ActualMessage = "Extracting " + Path.GetFileName(newName);
                        while ((size = input.Read(data, 0, data.Length)) > 0) {
                            output.Write(data, 0, size);
                            curChecksum.Update(new ArraySegment<byte>(data, 0, size));
                            // Progress is bytes written over the entry's declared size, so a
                            // 1000-byte entry at 250 bytes shows "25%".
                            int val = (int)(output.Position * 100 / e.Size);
                            context.ActualProgress = val + "%";
                        }
                    }
                }

                if (!checksums.ContainsKey(newName) || checksums[newName] != curChecksum.Value)
                    log.Warn("CRC for {0} doesn't match or missing!", newName);
            }
        }

        /// <summary>
        /// Maps legacy entry paths to current folders. "Resources" becomes the resource folder and
        /// "Devices" becomes the user DDF folder. "Icons" becomes the user icons folder unless the
        /// DDF library has an existing replacement, in which case null is returned. All other names
        /// pass unchanged.
        /// </summary>
        private string ProcessFileNameOnLoadDueToOldVersionChanges(string entryname) {

            // persistence change to resource path
            if (entryname.StartsWith("Resources" + Path.DirectorySeparatorChar)) {
                entryname = entryname.Replace("Resources" + Path.DirectorySeparatorChar, FileDatasourceConstants.RESOURCE_FOLDER + Path.DirectorySeparatorChar);
            } else {
                // DDF Textures (100)
                if (entryname.StartsWith("Devices" + Path.DirectorySeparatorChar)) {
                    if (_ddfLibMap == null) _ddfLibMap = new DDFLibImageReplacementMap(_resourceManager);
                    entryname = entryname.Replace("Devices" + Path.DirectorySeparatorChar,
                        FileDatasourceConstants.USER_DDF_FOLDER + Path.DirectorySeparatorChar);
                    // Only files in a subfolder under the user DDF folder are checked for library
                    // replacements. A file sitting directly in that folder is always kept.
                    string dir = Path.GetDirectoryName(entryname);
                    if (dir != FileDatasourceConstants.USER_DDF_FOLDER) {
                        string filename = Path.GetFileName(entryname);
                        string replacement = _ddfLibMap.GetImage(filename);
                        // A library replacement only causes a skip if the replacement resource
                        // actually exists. Otherwise the old image is kept under its new path.
                        if (replacement != null && _resourceManager.existsResource(EResourceDataType.DEVICE_IMAGES, replacement))
                            return null;
                    }
                } else {
                    // skip old icons in favor for the new ddflib icons
                    if (entryname.StartsWith("Icons" + Path.DirectorySeparatorChar)) {
                        if (_ddfLibMap == null) _ddfLibMap = new DDFLibImageReplacementMap(_resourceManager);
                        string filename = Path.GetFileName(entryname);
                        string replacement = _ddfLibMap.GetIcon(filename);
                        // As with device images, the old icon is only dropped when the mapped
                        // library icon exists.
                        if (replacement != null && _resourceManager.existsResource(EResourceDataType.ICONS, replacement))
                            return null;

                        entryname = entryname.Replace("Icons" + Path.DirectorySeparatorChar,
                            FileDatasourceConstants.USER_ICONS_FOLDER + Path.DirectorySeparatorChar);
                    }
                }
            }


            return entryname;
        }

        /// <summary>
        /// Empties the temp folder at startup by deleting it with its contents and recreating it,
        /// so earlier temporary project files never carry over.
        /// </summary>
        protected override void initializeDatastore() {
            string localAppData = fau.getAppProfilePath();
            string temp = FileDatasourceConstants.getRelativePath(EResourceType.Temp, string.Empty, false);
            temp = Path.Combine(localAppData, temp);
            if (Directory.Exists(temp)) Directory.Delete(temp, true);
            Directory.CreateDirectory(temp);
        }

        /// <summary>
        /// Deletes the temp folder and everything in it on shutdown, without recreating it.
        /// </summary>
        protected override void shutdownDatastore() {
            String localAppData = fau.getAppProfilePath();
            String temp = FileDatasourceConstants.getRelativePath(EResourceType.Temp, String.Empty, false);
            temp = Path.Combine(localAppData, temp);
            if (Directory.Exists(temp)) Directory.Delete(temp, true);
        }
    }
}
