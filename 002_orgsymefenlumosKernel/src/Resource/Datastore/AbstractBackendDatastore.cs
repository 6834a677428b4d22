namespace org.symefen.lumos.Kernel.Resource.Datastore {
  using LumosLIB.Kernel.Log;
  using LumosLIB.Tools;
  using System;
  using System.Collections.Generic;
  using System.Collections.ObjectModel;
  using System.IO;
  using System.Linq;
  using System.Threading;
  using org.symefen.lumos.Kernel.Exceptions;
  using org.symefen.lumos.Kernel.Resource.Filter;
  using org.symefen.lumos.Kernel.Run;

  /// <summary>
  /// Implements the final methods of the Datastore, and realizes the Pool of Project Resources
  /// </summary>
  public abstract class AbstractBackendDatastore : IBackendDatastore {

    /// <summary>
    /// Limit, which the serialization thread follows
    /// </summary>
    private const int MAX_INTERNAL_SIZE = 2097152; //2MB

    /// <summary>
    /// Once the RAM held by all resources together reaches this size, resources are written out
    /// largest first, with no wait for idleness.
    /// </summary>
    private const int MAX_IN_RAM_SIZE = 52428800; //50MB

    /// <summary>
    /// Resources smaller than this are never written out unless they are already serialized.
    /// </summary>
    private const int MIN_SERIALIZE_SIZE = 1048576; //1MB

    #region Variables
    protected readonly ILumosLog log;
    protected readonly IResourceManager ResourceManager;
    private ILumosRunable serializationThread;
    #endregion
    #region Life Time
    protected AbstractBackendDatastore(IResourceManager resourceManager) {
      log = LumosLogger.getInstance(GetType());
      this.ResourceManager = resourceManager;
    }

    /// <summary>
    /// Retrieves the temporary Resource Folder
    /// </summary>
    /// <returns>the Resource Folder</returns>
    public abstract string getTempResourceFolder();

    public void initialize() {
      // The thread must run before the backend starts; shutdown clears the flag first and then
      // joins, so the loop can leave between items.
      serializationThread = ThreadManager.getInstance().ProcessAction(serializeThreadRun, EActionType.THREAD, 1);
      serializationThread.Name = "DatastoreBackend-Serializer";
      serializationThreadRunning = true;
      serializationThread.Start();
      initializeDatastore();
    }

    public void shutdown() {
      serializationThreadRunning = false;
      serializationThread.Join();
      shutdownDatastore();
    }

    /// <summary>
    /// Initialize the Datastore Backend
    /// </summary>
    protected abstract void initializeDatastore();

    /// <summary>
    /// Shutdown the Datastore Backend
    /// </summary>
    protected abstract void shutdownDatastore();

    #endregion
    #region Resource Management
    protected abstract bool existsResourceInternal(EResourceDataType type, string name);

    protected abstract IEnumerable<LumosDataMetadata> allResourcesInternal(EResourceDataType type);

    protected abstract byte[] loadResourceInternal(EResourceDataType type, EResourceSource source, string name);

    protected abstract IEnumerable<LumosDataMetadata> diffResourcesInternal(EResourceDataType type, bool compareContent);

    protected abstract bool saveResourceInternal(EResourceDataType type, string name, byte[] data);

    public abstract bool existsResource(EResourceType type, LumosResourceMetadata name);

    public abstract ReadOnlyCollection<LumosResourceMetadata> allResources(EResourceType type);

    public abstract LumosResource loadResource(EResourceType type, ELoadFlags flags, LumosResourceMetadata name);

    public abstract string saveResource(EResourceType type, LumosResource data);

    public abstract IBackendHandle openReadHandle(EResourceType type, LumosResourceMetadata name);
    public abstract IBackendHandle openWriteHandle(EResourceType type, LumosResourceMetadata name);
    #endregion

    #region Resource Pool 

    /// <summary>
    /// Saves the Project to the given File
    /// </summary>
    /// <param name="filename">the new File</param>
    /// <returns>True when it worked</returns>
    public abstract bool saveProject(string filename, LumosIOContext context);

    /// <summary>
    /// Closes an existing Project
    /// </summary>
    /// <param name="context">the Context of the Project to Close</param>
    /// <returns>True when it worked</returns>
    public abstract bool closeProject(LumosIOContext context);

    /// <summary>
    /// Loads the Project from the given File
    /// </summary>
    /// <param name="filename">the File to Load</param>
    /// <returns>True when it worked</returns>
    public abstract bool loadProject(string filename, LumosIOContext context);

    private readonly Dictionary<string, ResourceElement> projectResources = new Dictionary<string, ResourceElement>();
    private bool serializationThreadRunning = true;
    protected readonly ResourceExtensionFilter filter = ResourceExtensionFilter.CreateDefault();

    protected void ClearProject() {
      lock (projectResources) {
        // ProjectResourcesInternal lists only finalized resources, so ones still being written are
        // not removed here.
        foreach (var path in ProjectResourcesInternal.Select(c => c.Left))
          RemoveProjectResource(path);
      }
    }

    /// <summary>
    /// Adds a new Resource
    /// </summary>
    /// <param name="relativePath"> the new Resource</param>
    protected void AddProjectResource(string relativePath) {
      lock (projectResources) {
        if (HasProjectResource(relativePath))
          throw new AlreadyRegisteredException("Project Resource already exists: " + relativePath);
        projectResources[relativePath] = new ResourceElement(relativePath);
      }
    }

    /// <summary>
    /// Removes a Resource
    /// </summary>
    /// <param name="relativePath"> the Resource to remove</param>
    protected bool RemoveProjectResource(string relativePath) {
      lock (projectResources) {
        if (HasProjectResource(relativePath)) {
          var remove = projectResources[relativePath];
          lock (remove) {
            projectResources.Remove(relativePath);
            if (remove.Handle != null) {
              remove.Handle.Dispose();
              remove.Handle = null;
            }
            // Saving an empty reference under a path is how a resource's stored bytes and its temp
            // file are let go.
            saveResource(EResourceType.REFERENCE, new LumosResource(relativePath, new byte[0]));
            if (remove.SerializedPath != null && remove.SerializedBytes > 0)
              saveResource(EResourceType.REFERENCE, new LumosResource(remove.SerializedPath, new byte[0]));
          }
          return true;
        }
      }
      return false;
    }

    /// <summary>
    /// Checks whether a Resource exists
    /// </summary>
    /// <param name="relativePath"> the Resource to check</param>
    /// <returns>True when it exists</returns>
    protected bool HasProjectResource(string relativePath) {
      lock (projectResources)
        return projectResources.ContainsKey(relativePath);
    }

    /// <summary>
    /// Retrieves the Length of a Project Resource
    /// </summary>
    /// <param name="relativePath">the Resource to check</param>
    /// <returns>the Length of the Resource in Bytes</returns>
    protected long GetProjectResourceLength(string relativePath) {
      lock (projectResources) {
        if (!HasProjectResource(relativePath))
          throw new NotRegisteredException("Project Resource doesn't exist: " + relativePath);
        var o = projectResources[relativePath];
        lock (o) {
          if (!o.IsFinalized)
            throw new InvalidOperationException("Resource " + relativePath + " is not finalized!");
          if (o.IsSerialized)
            return o.SerializedBytes;
          // While not fully serialized, the length is the bytes in RAM plus the bytes already on
          // disk, for example 300 KB + 1 MB = 1.3 MB.
          return o.InternalLength + o.SerializedBytes;
        }
      }
    }
     
    /// <summary>
    /// Loads a Resource
    /// </summary>
    /// <param name="relativePath"> the Resource to Load</param>
    /// <returns>the Content of the Resource</returns>
    protected virtual byte[] LoadResourceFromProject(string relativePath) {
      if (HasProjectResource(relativePath)) {
        using (var rawOut = new MemoryStream()) {
          // The stream reads through ReadFromProjectResource, which pins the resource in RAM, and
          // FinishProjectResourceRead unpins it when the stream is disposed.
          using (FileBackendResourceStream stream = new FileBackendResourceStream(relativePath, ReadFromProjectResource, FinishProjectResourceRead)) {
            stream.CopyStream(rawOut);
            return rawOut.ToArray();
          }
        }
      }
      return null;
    }

    /// <summary>
    /// Writes a Resource (It has to be controlled, whether the Resource exists!)
    /// </summary>
    /// <param name="relativePath"> the Resource to Write</param>
    /// <param name="data">the new Content of the Resource</param>
    protected void WriteToProjectResource(string relativePath, byte[] data) {
      lock (projectResources) {
        if (!HasProjectResource(relativePath))
          throw new NotRegisteredException("Project Resource doesn't exist: " + relativePath);
        var r = projectResources[relativePath];
        lock (r)
          r.AddBytes(data, false);
      }
    }

    /// <summary>
    /// Finalizes a Resources, so after this call, new Bytes cannot be added
    /// </summary>
    /// <param name="relativePath">the Resource to finalize</param>
    protected void FinalizeProjectResource(string relativePath) {
      lock (projectResources) {
        if (!HasProjectResource(relativePath))
          throw new NotRegisteredException("Project Resource doesn't exist: " + relativePath);
        var r = projectResources[relativePath];
        lock (r)
          r.Close();
      }
    }

    /// <summary>
    /// Reads a Resource
    /// </summary>
    /// <param name="relativePath"> the Resource to Read</param>
    /// <param name="offset">the Offset in Bytes</param>
    /// <param name="length">the Length in Bytes</param>
    /// <returns>the read Bytes</returns>
    protected byte[] ReadFromProjectResource(string relativePath, int offset, int length) {
      lock (projectResources) {
        if (!HasProjectResource(relativePath))
          throw new NotRegisteredException("Project Resource doesn't exist: " + relativePath);
        var r = projectResources[relativePath];
        lock (r) {
          if (!r.IsFinalized)
            throw new InvalidOperationException("Resource " + relativePath + " not finalized!");
          // Pinning stops the serializer thread from moving the bytes to disk between the reads of
          // one stream.
          r.KeepInRAM = true;
          // Data is reloaded from disk only when the asked range is not in RAM, some bytes are on
          // disk, and RAM holds less than the disk copy; an unfinished write-out is completed
          // first so the disk copy is whole.
          if (((offset < r.ContentOffset || offset + length > r.InternalLength) && r.SerializedBytes > 0) && (!r.IsSerialized || r.InternalLength < r.SerializedBytes)) {
            if (!r.IsSerialized) {
              log.Debug("Finishing Serialization to deserialize clean: {0}", r.RelativePath);
              serializeToHDD(r);
            }
            log.Debug("Deserializing from HDD: {0}", r.RelativePath);
            deserializeFromHDD(r);
          }
          return r.ReadBytes(offset, length);
        }
      }
    }

    /// <summary>
    /// Finishes the Reading of a Resource
    /// </summary>
    /// <param name="relativePath"> the Resource that is done with Reading</param>
    protected void FinishProjectResourceRead(string relativePath) {
      lock (projectResources) {
        if (!HasProjectResource(relativePath))
          throw new NotRegisteredException("Project Resource doesn't exist: " + relativePath);
        var o = projectResources[relativePath];
        lock (o) {
          o.KeepInRAM = false;
        }
      }
    }

    /// <summary>
    /// Retrieves all Resources
    /// </summary>
    /// <returns>an Array with all Resources</returns>
    protected ReadOnlyCollection<Pair<string, DateTime>> ProjectResourcesInternal {
      get {
        lock (projectResources)
          return projectResources.Values.Where(c => c.IsFinalized).Select(c => Pair.Create(c.RelativePath, c.Changed)).ToList().AsReadOnly();
      }
    }

    /// <summary>
    /// Retrieves all Resources
    /// </summary>
    /// <returns>an Enumerable with all Resources</returns>
    public IEnumerable<string> ProjectResources {
      get {
        return ProjectResourcesInternal.Select(c => c.Left);
      }
    }

    /// <summary>
    /// Retrieves all Serialized Resources
    /// </summary>
    /// <returns>an Array with all Resources</returns>
    public IEnumerable<string> SerializedProjectResources {
      get {
        lock (projectResources)
          return projectResources.Values.Where(c => c.IsSerialized).Select(c => c.RelativePath).ToList().AsReadOnly();
      }
    }

    #endregion

    #region Serializer Thread

    /// <summary>
    /// The Action, which controls the Serialization
    /// </summary>
    /// <param name="ctx">a Dummy</param>
    /// <returns>True, when the Action was processed normally</returns>
    private bool serializeThreadRun(RunContext ctx) {
      // Returning false ends the repeating action; the one second sleep applies only when it runs
      // on its own thread.
      if (!serializationThreadRunning)
        return false;
      if (ctx.IsOwnThread)
        Thread.Sleep(1000);
      lock (projectResources) {
        var now = DateTime.Now;
        var iter = projectResources.Values;
        // Pinned resources are skipped; small resources that were never serialized are not
        // considered.
        var iterResources = iter.Where(c => (!c.KeepInRAM) && (c.IsSerialized || c.InternalLength + c.SerializedBytes >= MIN_SERIALIZE_SIZE));
        var orderBy = iterResources.OrderBy(c => c.LastUsage);
        long? currentMemoryUsage = iter.Sum(c => c.InternalLength);
        // Under memory pressure the order switches from least recently used to largest first, so
        // the fewest writes free the most RAM.
        if (currentMemoryUsage >= MAX_IN_RAM_SIZE)
          orderBy = iterResources.OrderByDescending(c => c.InternalLength);
        foreach (var item in orderBy) {
          if (!serializationThreadRunning)
            return false;
          lock (item) {
            bool doSerialize = false;
            var timeDiff = now - item.LastUsage;
            if (currentMemoryUsage >= MAX_IN_RAM_SIZE && item.InternalLength > 0) {
              log.Debug("Serializing to HDD because maximum RAM Space {1} is Exceeded to {2}: {0}", item.RelativePath, LumosTools.FormatBytes(MAX_IN_RAM_SIZE, null), LumosTools.FormatBytes(currentMemoryUsage ?? 0, null));
              doSerialize = true;
              // Setting the total to null makes it be summed again after this write, so the
              // pressure rule stops as soon as usage falls below the limit.
              currentMemoryUsage = null;
            } else if (timeDiff.TotalMinutes > 1) {
              if (item.IsFinalized && item.InternalLength > 0) {
                log.Debug("Serializing to HDD because File is Finalized: {0}", item.RelativePath);
                doSerialize = true;
              } else if (item.InternalLength - item.SerializedBytes >= MAX_INTERNAL_SIZE) {
                log.Debug("Serializing to HDD because Internal Length has exceeded {0}: {1}", LumosTools.FormatBytes(MAX_INTERNAL_SIZE, null), item.RelativePath);
                doSerialize = true;
              }
            }
            if (doSerialize) {
              serializeToHDD(item);
              if (currentMemoryUsage == null)
                currentMemoryUsage = iter.Sum(c => c.InternalLength);
            }
          }
        }
      }
      return true;
    }

    /// <summary>
    /// Called when a Resource should be written to Disk
    /// </summary>
    /// <param name="e">the Resource to Serialize</param>
    private void serializeToHDD(ResourceElement e) {
      lock (e) {
        // A handle open for reading means a reload from disk is under way, and writing now would
        // clash with it.
        if (e.Handle != null && e.Handle.CanRead)
          return;
        if (!e.IsSerialized) {
          if (e.SerializedPath == null) {
            e.SerializedPath = ResourceManager.getTempResourceFilename();
            e.Handle = openWriteHandle(EResourceType.REFERENCE, new LumosResourceMetadata(e.SerializedPath));
          }
          int blocksize = ResourceManager.FileHandleBlocksize;
          // Writing goes on from the handle's position, so repeated calls add only the bytes not
          // yet written.
          int i = e.Handle.Position;
          byte[] rawData;
          while ((rawData = e.ReadBytes(i, blocksize)).Length > 0) {
            i += rawData.Length;
            e.Handle.Write(rawData);
          }
          // Bytes up to what has been written are dropped from RAM; the file is closed and marked
          // serialized only once the resource is finalized.
          e.ClearBytes(i);
          if (e.IsFinalized) {
            e.Handle.Dispose();
            e.Handle = null;
            e.State |= EResourceElementState.SERIALIZED;
          }
        } else {
          // The data is already fully on disk, so the copy in RAM can simply be dropped.
          e.ClearBytes(e.SerializedBytes);
        }
      }
    }

    /// <summary>
    /// Called when a Resource should be read from Disk
    /// </summary>
    /// <param name="e">the Resource to Deserialize</param>
    private void deserializeFromHDD(ResourceElement e) {
      lock (e) {
        if (e.SerializedPath != null && e.Handle == null) {
          e.Handle = openReadHandle(EResourceType.REFERENCE, new LumosResourceMetadata(e.SerializedPath));
        }
        if (e.Handle == null) {
          log.Error("File {0} can't be found for deserialization!", e.SerializedPath);
          return;
        }
        int blocksize = ResourceManager.FileHandleBlocksize;
        byte[] readData;
        // Bytes are added back with the flag true, which marks them as reloaded data and not new
        // content.
        while ((readData = e.Handle.Read(blocksize)).Length > 0) {
          e.AddBytes(readData, true);
        }
        e.Handle.Dispose();
        e.Handle = null;
      }
    }
    #endregion

    public bool existsResource(EResourceDataType type, string name) {
      return existsResourceInternal(type, name);
    }

    public ReadOnlyCollection<LumosDataMetadata> allResources(EResourceDataType type) {
      var ret = allResourcesInternal(type);
      // The list is wrapped only when the backend did not already return a read-only collection.
      return ret as ReadOnlyCollection<LumosDataMetadata> ?? ret.ToList().AsReadOnly();
    }

    public byte[] loadResource(EResourceDataType type, EResourceSource source, string name) {
      return loadResourceInternal(type, source, name);
    }

    public ReadOnlyCollection<LumosDataMetadata> diffResources(EResourceDataType type, bool compareContent) {
      var ret = diffResourcesInternal(type, compareContent);
      return ret as ReadOnlyCollection<LumosDataMetadata> ?? ret.ToList().AsReadOnly();
    }

    public bool saveResource(EResourceDataType type, string name, byte[] data) {
      return saveResourceInternal(type, name, data);
    }

    public bool deleteResourceReference(EResourceDataType type, string name) {
      bool ret = false;
      var paths = FileDatasourceConstants.getRelativePath(type, name);
      if (paths.NotEmpty()) {
        // |= makes sure every path is removed and reports true if any one of them was there.
        foreach (var p in paths)
          ret |= RemoveProjectResource(p);
      }
      return ret;
    }
  }
}
