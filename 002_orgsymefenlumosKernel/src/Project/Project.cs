/*
 * Holds one project: the constructor reads the saved project data resource (metadata, ID, file
 * version, to-do list), and loadProject and saveProject then walk the registered containers to
 * load or store each one's managed resource. Containers must be registered through
 * AddProjectContainer before loadProject runs. They load in registration order and save in reverse
 * order, after the project data resource has been written. Property setters set a private dirty
 * flag. Dirty combines that flag with the containers' and project managers' own dirty states, and
 * changes are reported through PropertyChanged.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using LumosLIB.Kernel;
using LumosLIB.Kernel.Log;
using LumosLIB.Kernel.Project;
using LumosLIB.Tools;
using LumosLIB.Tools.I18n;
using org.symefen.lumos.Kernel.Exceptions;
using org.symefen.lumos.Kernel.Naming;
using org.symefen.lumos.Kernel.Resource;
using org.symefen.lumos.Kernel.Run;

namespace org.symefen.lumos.Kernel.Project {
  class Project : LumosRemoteObject, IProject {

    /// <summary>
    /// Wraps the class logger in a SeverityDecreaseDecorator whose enabling callback reads the
    /// kernel run manager's KernelStartup flag, so the Info/Warn settings apply depending on that
    /// flag at the time of each call.
    /// </summary>
    private static readonly ILumosLog log = new SeverityDecreaseDecorator(LumosLogger.getInstance(typeof (Project))) { DecreaseInfo = true, DecreaseWarn = true, DecreaseTarget = ELogLevel.DEBUG, DecreaseEnabledCallback = () => KernelRunManager.getInstance().KernelStartup};

    #region Constants

    /// <summary>
    /// One metadata instance serves both the existence check and load in the constructor and the
    /// resource name used by saveProject, so both read and write the same managed file.
    /// </summary>
    private static readonly LumosResourceMetadata SAVED_PROJECT_DATA_FILE = new LumosResourceMetadata(FileDatasourceConstants.PROJECT_XML_FILENAME, ELumosResourceType.MANAGED);

    #endregion

    #region Fields

    private ProjectMetadata projectData;

    private readonly List<IProjectContainer> projectContainers = new List<IProjectContainer>();
    private ProjectToDo[] _projectToDos = new ProjectToDo[0];

    /// <summary>
    /// The initializer is overwritten in the constructor, which passes this field as an out
    /// argument: it ends up 1 when no file or no ProjectFileVersion key exists, otherwise the saved
    /// value.
    /// </summary>
    private readonly int projectFileVersion = LumosConstants.PROJECT_FILE_VERSION;

    private readonly string _id;
    private EProjectState _state = EProjectState.STOPPED;
    private Boolean _dirty = false;

    #endregion

    #region Constructor

    /// <summary>
    /// With loadId true and an existing project file, the saved ID is kept; in every other case a
    /// fresh GUID is used. A saved project with a newer software version makes loadProjectMetadata
    /// throw ProjectLoadException, so construction fails.
    /// </summary>
    public Project(Boolean loadId) {
      String id;
      Boolean foundMetadata = loadProjectMetadata(out id, out projectFileVersion);
      if(foundMetadata) log.Debug("Loaded Metadata from File: {0}", this.ProjectData.ProjectName);
      // When the file is missing, the id from loadProjectMetadata is ignored and another GUID is
      // generated here.
      this._id = (loadId && foundMetadata ? id : Guid.NewGuid().ToString());
      // A file without a ProjectFileVersion key counts as version 1, so it is reported as old
      // whenever the current constant is above 1.
      if(ProjectFileVersion < LumosConstants.PROJECT_FILE_VERSION) {
        log.Warn("Project {0} has an old File Version {1}. Current: {2}", ProjectData.ProjectName, ProjectFileVersion, LumosConstants.PROJECT_FILE_VERSION);
      }
    }

    /// <summary>
    /// The finalizer takes the non-disposing path of the base dispose logic, which reaches
    /// DisposeHook with false.
    /// </summary>
    ~Project() {
      base.Dispose(false);
    }

    #endregion

    #region Properties

    public ProjectMetadata ProjectData {
      get { return this.projectData; }
      set {
        this.projectData = value;
        this._dirty = true;
        OnPropertyChanged(new PropertyChangedEventArgs("ProjectData", value));
      }
    }

    /// <summary>
    /// Old and new arrays are compared after sorting both by ID. Reassigning the same to-dos in
    /// another order, or null while empty, changes nothing: no dirty flag and no event. Otherwise
    /// the given array is stored in its given order.
    /// </summary>
    public ProjectToDo[] ToDos {
      get { return _projectToDos; }
      set {
        var lastOrder = _projectToDos.NullToEmpty().OrderBy(c => c.ID);
        var newOrder = value.NullToEmpty().OrderBy(c => c.ID);
        if (lastOrder.EqualsContent(newOrder)) return;
        _projectToDos = value ?? new ProjectToDo[0];
        _dirty = true;
        OnPropertyChanged(new PropertyChangedEventArgs("ToDos", _projectToDos));
      }
    }

    public String ID { get { return this._id; } }

    /// <summary>
    /// Raises State on every assignment, even with an unchanged value, and does not touch the dirty
    /// flag.
    /// </summary>
    public EProjectState State {
      get { return this._state; }
      set {
        this._state = value;
        OnPropertyChanged(new PropertyChangedEventArgs("State", value));
      }
    }

    /// <summary>
    /// The getter returns true at once if the own flag or any container is dirty. Otherwise it
    /// walks the managers top-down and ORs in each ILumosProjectManager's Dirty, returning false
    /// from the callback once one is dirty. The setter changes only the own flag.
    /// </summary>
    public Boolean Dirty {
      get {
        lock (projectContainers) {
          Boolean res = _dirty || projectContainers.Any(c => c.Dirty);
          if (res) return res;
          KernelRunManager.getInstance().DoManagerTopDown(c => {
            if (c is ILumosProjectManager)
              res |= ((ILumosProjectManager)c).Dirty;
            return !res;
          });

          return res;
        }
      }
      set { _dirty = value; }
    }

    public int ProjectFileVersion {
      get { return projectFileVersion; }
    }

    #endregion

    #region IGUIProject Members

    /// <summary>
    /// Example: ID "abc" gives "/Project/abc".
    /// </summary>
    public string FQN {
      get { return "/Project/" + ID; }
    }

    #endregion

    #region Public Methods

    /// <summary>
    /// Loads the project metadata. Either from the file of generates base metadata.
    /// </summary>
    private bool loadProjectMetadata(out String id, out int projectFileVersion) {
      // These defaults remain when the file or a key is missing. The method returns true whenever
      // the resource exists, even if none of the keys are present.
      id = Guid.NewGuid().ToString();
      projectFileVersion = 1;
      ProjectData = new ProjectMetadata("Unknown", "Unknown", "");
      if(ResourceManager.getInstance().existsResource(EResourceType.MANAGED, SAVED_PROJECT_DATA_FILE)) {
        LumosResource projectDataResource = ResourceManager.getInstance().loadResource(EResourceAccess.FileSystem, EResourceType.MANAGED, SAVED_PROJECT_DATA_FILE);
        LumosVersion actVersion;
        if(LumosVersion.TryFromString(projectDataResource.ManagedData.getValueOrDefault("SoftwareVersion", ""), out actVersion)) {
          // Only a parseable SoftwareVersion newer by major, minor or revision throws; a missing
          // or unparsable string lets loading continue. ProjectData already holds the "Unknown"
          // defaults when this throws.
          if(actVersion.CompareToMajorMinorRevision(LumosConstants.SYMEFEN_VERSION) > 0) {
            ProjectLoadException e = new ProjectLoadException("Wrong SYMEFEN Version");
            e.IOErrors = new[] { new IOError(Translatable._("This Project was created with a newer Software Version {0}.", actVersion), "Project") };
            throw e;
          }
        }

        if(projectDataResource.ManagedData.hasValue<ProjectMetadata>("ProjectData")) ProjectData = projectDataResource.ManagedData.getValue<ProjectMetadata>("ProjectData");
        if(projectDataResource.ManagedData.hasValue<string>("ProjectID")) id = projectDataResource.ManagedData.getValue<string>("ProjectID");
        if(projectDataResource.ManagedData.hasValue<int>("ProjectFileVersion")) projectFileVersion = projectDataResource.ManagedData.getValue<int>("ProjectFileVersion");

        ManagedTreeItem toDoRoot = projectDataResource.ManagedData.GetChild("ProjectToDos");
        if (toDoRoot != null) {
          var toDos = new List<ProjectToDo>();
          for (int i = 0; toDoRoot.hasValue<ProjectToDo>("ToDo_" + i); i++) {
            toDos.Add(toDoRoot.getValue<ProjectToDo>("ToDo_" + i));
          }
          ToDos = toDos.ToArray();
        }


        return true;
      }
      return false;
    }

    /// <summary>
    /// Adds a container for objects in this project
    /// </summary>
    public void AddProjectContainer(IProjectContainer container) {
      // Registration order sets the load order and, reversed, the save order. Duplicates are not
      // checked, so a container registered twice is loaded and saved twice.
      projectContainers.Add(container);
    }

    /// <summary>
    /// Load in the Project. It might be a new project or one loaded from file system.
    /// </summary>
    /// <param name="context">Metadata for Project and all Project specific objects.</param>
    public void loadProject(LumosIOContext context) {
      context.ActualMessage = "Loading Project Content";

      //kick all contianer stuff
      lock (projectContainers) {
        // A container whose managed resource exists is loaded from it; otherwise Skip is called so
        // it fills defaults. Each attempt is bracketed by a root IOError ("Loading …"/"Skipping
        // …"). An exception becomes a CRITICAL IOError and the loop moves on to the next
        // container.
        for (int i = 0; i < projectContainers.Count; i++) {
          IProjectContainer container = projectContainers[i];
          if (ResourceManager.getInstance().existsResource(EResourceType.MANAGED, container.ResourceMetadata)) {
            log.Debug("Loading Project Container {0}. Context {1}", container.ToString(), context.ProjectID);
            LumosResource resource = ResourceManager.getInstance().loadResource(EResourceAccess.FileSystem, EResourceType.MANAGED, container.ResourceMetadata);
            // The resource's own errors are pushed before the root entry for this container is
            // pushed.
            context.PushIOError(resource.Errors);
            var rootError = new IOError(Translatable._("Loading {0}", container.Content), "Project");
            context.PushRootIOError(rootError);
            try {
              container.Load(resource, context);
            } catch (Exception e) {
              var err = new IOError(EErrorType.CRITICAL, Translatable._("Error loading {0}", container.Content), "Project", e);
              context.PushIOError(err);
            } finally {
              // Popping in finally keeps pushes and pops of root errors paired even when Load
              // throws.
              context.PopRootIOError(rootError);
            }

            log.Info("Loaded {0} Items in {1}", container.Count, container.Content);
          } else {
            log.Debug("Skipping Project Container {0}. Context {1}", container.ToString(), context.ProjectID);
            var rootError = new IOError(Translatable._("Skipping {0}", container.Content), "Project");
            context.PushRootIOError(rootError);
            try {
              container.Skip(context);
            } catch (Exception e) {
              var err = new IOError(EErrorType.CRITICAL, Translatable._("Error skipping {0}", container.Content), "Project", e);
              context.PushIOError(err);
            } finally {
              context.PopRootIOError(rootError);
            }
            log.Info("Loaded {0} Default Items in {1} due to non existent Project resource", container.Count, container.Content);
          }
        }
      }
      // Clears only the project's own flag; containers and managers keep their own dirty state.
      if(context.ResetDirty) Dirty = false;
    }

    /// <summary>
    /// save this project. Persist all modified containers to the currently set datasoruce
    /// </summary>
    /// <param name="context">Project metadata contain IO information.</param>
    public void saveProject(LumosIOContext context) {
      // projectData is used directly rather than through the setter, so saving does not mark the
      // project dirty. The LastSaveDate raised at the end is read from it after updateToSave.
      projectData.updateToSave();

      LumosResource projectDataResource = new LumosResource(SAVED_PROJECT_DATA_FILE.Name, new ManagedTreeItem("Project"));
      projectDataResource.ManagedData.setValue("SoftwareVersion", LumosConstants.SYMEFEN_VERSION.ToString());
      projectDataResource.ManagedData.setValue("ProjectData", projectData);
      projectDataResource.ManagedData.setValue("ProjectID", ID);
      // Writes the current constant rather than the loaded ProjectFileVersion, so a saved file
      // carries the current version number.
      projectDataResource.ManagedData.setValue("ProjectFileVersion", LumosConstants.PROJECT_FILE_VERSION);

      if (ToDos != null && ToDos.Length > 0) {
        //save ToDos
        ManagedTreeItem toDoRoot = new ManagedTreeItem("ProjectToDos");
        for (int i = 0; i < ToDos.Length; i++) {
          toDoRoot.setValue("ToDo_" + i, ToDos[i]);
        }
        projectDataResource.ManagedData.AddChild(toDoRoot);
      }
      ResourceManager.getInstance().saveResource(EResourceType.MANAGED, projectDataResource);

      lock (projectContainers) {
        // Iterates backwards, so the last registered container is saved first. Each container's
        // Save result is written immediately, reusing the projectDataResource variable.
        for (int i = projectContainers.Count - 1; i >= 0; i--) {
          IProjectContainer container = projectContainers[i];
          projectDataResource = container.Save(context);   // is called inverse
          ResourceManager.getInstance().saveResource(EResourceType.MANAGED, projectDataResource);
        }
      }
      if(context.ResetDirty) Dirty = false;
      // Raised after the resource writes, including when ResetDirty is false.
      OnPropertyChanged(new PropertyChangedEventArgs("LastSaveDate", projectData.LastSaveDate));
    }

    #endregion

    #region INamedObserver Members

    public event PropertyChangedEvent PropertyChanged;

    protected virtual void OnPropertyChanged(PropertyChangedEventArgs args) {
      if (PropertyChanged != null)
        PropertyChanged(this, args);
    }

    #endregion

    #region IDisposable Members

    public event EventHandler Disposed;

    /// <summary>
    /// Disposed is raised after the base hook for both the disposing and the finalizer path.
    /// </summary>
    protected override void DisposeHook(Boolean disposing) {
      base.DisposeHook(disposing);
      if (Disposed != null) Disposed(this, EventArgs.Empty);
    }

    #endregion
  }
}
