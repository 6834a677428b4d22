using log4net;
using LumosLIB.Kernel.Plugin;
using LumosLIB.Kernel.Project;
using LumosLIB.Tools;
using LumosLIB.Tools.I18n;
using org.symefen.lumos.Kernel.GUISession;
using org.symefen.lumos.Kernel.Exceptions;
using org.symefen.lumos.Kernel.Messaging;
using org.symefen.lumos.Kernel.Messaging.Message;
using org.symefen.lumos.Kernel.Messaging.Producer;
using org.symefen.lumos.Kernel.Naming;
using org.symefen.lumos.Kernel.Run;
using org.symefen.lumos.Kernel.SceneList;
using org.symefen.lumos.Kernel.Settings;
using org.symefen.lumos.Kernel.Resource;
using org.symefen.lumos.Properties;
using org.symefen.lumos.src.Kernel.Plugin;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace org.symefen.lumos.Kernel.Project
{
    /// <summary>
    /// The <see cref="ProjectManager" /> handles load and save to project files.
    /// </summary>
    public sealed class ProjectManager : AbstractManagerAndService, IProjectManager, IMessageProducer
    {
        #region Singleton

        private static readonly ProjectManager instance = new ProjectManager();

        private ProjectManager()
        {
        }

        /// <summary>
        /// Returns the <see cref="IProjectManager" />
        /// </summary>
        /// <returns>the <see cref="IProjectManager" /> instance</returns>
        public static IProjectManager getInstance()
        {
            return instance;
        }
        #endregion

        public event LumosMessageEvent ProjectLoadStatus;
        public event LumosMessageEvent ProjectSaveStatus;
        public event EventHandler ProjectLoaded;

        #region Naming
        private object lookupProjectManager(string[] parts, int pointer)
        {
            return this;
        }

        private object lookupProject(string[] parts, int pointer)
        {
            if (Project != null)
            {
                return Project;
            }

            return null;
        }
        #endregion

        /// <summary>
        /// Gets the GUID of the current project
        /// </summary>
        /// <value>the project Id. <code>null</code> if there is no loaded project.</value>
        public string CurrentProjectID => Project?.ID;

        /// <summary>
        /// Gets the fileversion of the current project
        /// </summary>
        /// <value>the project fileversion <code>null</code> if there is no loaded project.</value>
        public int? CurrentProjectFileVersion => Project?.ProjectFileVersion;

        /// <summary>
        /// Gets / Sets the <see cref="ProjectMetadata" /> of the current project
        /// </summary>
        public ProjectMetadata ProjectData
        {
            get
            {
                if (Project != null) return Project.ProjectData;
                throw new ProjectLoadException("No project loaded.");
            }
            set
            {
                // The setter checks and assigns under the load lock, so it cannot interleave with
                // a close that nulls Project. The getter does not take the lock.
                lock (projectLoadLocker)
                {
                    if (Project != null)
                        Project.ProjectData = value;
                    else
                        throw new ProjectLoadException("No project loaded.");
                }
            }
        }

        /// <summary>
        /// Cloeses the current project
        /// </summary>
        /// <param name="sessionName">tha session that tries to accomp=lish the action</param>
        public void closeProject(String sessionName)
        {
            closeProject(sessionName, true);
        }

        /// <summary>
        /// Cloeses the current project
        /// </summary>
        /// <param name="sessionName">tha session that tries to accomp=lish the action</param>
        /// <param name="ask">whether asc shall be triggered (should be true for user interation)</param>
        private void closeProject(String sessionName, bool ask)
        {
            // This check runs outside the lock, so it is repeated implicitly by the Project access
            // inside. A concurrent close that finished first would make ProjectData throw.
            if (IsProjectClosed) return;
            lock (projectLoadLocker)
            {
                // When ask is false, as on failed loads, the close is forced without consulting
                // other sessions.
                if (ask && !ascSessionsCloseProject(sessionName))
                {
                    return;
                }

                log.Debug("Session {0} is closing Project {1}.",
                    sessionName,
                    ProjectData.ProjectName);
                // Closing starts
                Project.State = EProjectState.CLOSING;
                var context = new LumosIOContext(Project.ID, Project.ProjectFileVersion);
                // Managers close bottom-up, the reverse of the top-down load order, so dependents
                // release their state before the managers they depend on.
                KernelRunManager.getInstance().DoManagerButtomUp(
                    m =>
                    {
                        if (m is ILumosProjectManager)
                            ((ILumosProjectManager) m).closeProject(context);
                        return true;
                    }
                );

                context.Errors.Log(log);

                // The loaded flag is cleared before resources drop their containers. This keeps
                // IsProjectLoadedNonClosing and the autosave thread from treating the project as
                // usable during teardown.
                IsProjectLoaded = false;

                lock (projectResources)
                {
                    foreach (IProjectResource projectResource in projectResources)
                    {
                        projectResource.RemoveProjectContainer(Project.ID, true);
                    }
                }


                //Project is closed.
                Project.State = EProjectState.CLOSED;
                // Setting Project to null disposes the old project through the setter. The state
                // is marked CLOSED first, so the final state is visible before disposal.
                Project = null;
            }
        }

        private bool ascSessionsCloseProject(String sessionName)
        {
            // asc every session bool -> true.
            //no other session -> true
            bool b = true;
            var s = SessionManager.getInstance().RegisteredSessions;
            // With a single registered session, nobody else needs to agree and closing proceeds.
            if (s.Count > 1)
            {
                if (SettingsManager.getInstance().getSetting(ESettingsType.APPLICATION_SETTING,
                    ProjectSettings.PROJECT_ASK_ON_CLOSE, true))
                {
                    // All other sessions are asked in parallel. The requesting session is excluded
                    // because it has already initiated the close.
                    var tasks =
                        s.Cast<ISession>().Where(ec => !ec.Name.Equals(sessionName)).Select(c =>
                               new
                               {
                                   SessionName = c.Name,
                                   Task = Task.Run(() => c.askCloseProject(sessionName))
                               })
                            .ToList();

                    foreach (var result in tasks)
                    {
                        try
                        {
                            // Each session has one minute to answer. A session that times out or
                            // throws is ignored and counts as agreement, so only an explicit false
                            // blocks the close.
                            if (result.Task.Wait(TimeSpan.FromMinutes(1)))
                            {
                                var result2 = result.Task.Result;
                                log.Debug("Session {0} returned {1} on Asc Close Project.",
                                    result.SessionName,
                                    result2);
                                b &= result2;
                            }
                        }
                        catch
                        {
                        }
                    }
                }
                else
                {
                    // With the ask-on-close setting off, only the requesting session itself is
                    // asked.
                    ISession session = Session.getSessionInstance(sessionName);
                    b = session.askCloseProject(sessionName);
                }
            }
            return b;
        }

        /// <summary>
        /// Loads a project
        /// </summary>
        /// <param name="filename">the project filename to load</param>
        /// <param name="sessionName">tha session that tries to accomp=lish the action</param>
        /// <returns>the success of the operation</returns>
        public bool loadProject(String filename, String sessionName)
        {
            return loadProject(filename, null, sessionName, true);
        }

        /// <summary>
        /// Loads a project
        /// </summary>
        /// <param name="filename">the project filename to load</param>
        /// <param name="inputStream">the input stream of the project file to load</param>
        /// <param name="sessionName">tha session that tries to accomp=lish the action</param>
        /// <param name="loadId">if the GUID of the stored project shall be used</param>
        /// <returns>the success of the operation</returns>
        private bool loadProject(String filename, Stream inputStream, String sessionName, bool loadId)
        {
            lock (projectLoadLocker)
            {
                // closeProject may be vetoed by another session. In that case IsProjectLoaded
                // stays true, the load is skipped and the method returns false.
                if (!IsProjectClosed) closeProject(sessionName);

                if (!IsProjectLoaded)
                {
                    log.Debug("Session {0} is loading Project from {1}.",
                                sessionName,
                                filename);
                    var context = new LumosIOContext();
                    // This defines which information is forwarded to the GUI Splash
                    context.ContextChanged += LoadContext_ContextChanged;
                    context.ActualMessage = "Loading Projectfile";
                    context.Picture = "Extract.gif";
                    try
                    {
                        IProjectResourceManager resMgr = ResourceManager.getInstance();
                        bool success = resMgr.loadProject(filename, context);

                        // The flag is reset even after a successful resource load, so a failed
                        // Project construction cannot leave it true.
                        IsProjectLoaded = false;
                        if (success)
                        {
                            Project project = new Project(loadId) {State = EProjectState.LOADING};

                            context.ProjectID = project.ID;
                            context.ProjectFileVersion = project.ProjectFileVersion;
                            context.ActualMessage = "Initialising Load";

                            // Every registered resource gets a fresh container for the new project
                            // ID before any manager is informed.
                            foreach (IProjectContainer projectContainer in getContainers(project.ID))
                                project.AddProjectContainer(projectContainer);

                            Project = project;
                            IsProjectLoaded = true;

                            //Co Loader is the interface for all actions to be done when loading.
                            //Each Load defines in which runlvl it is called. Managers that are dependent of e.g. Managers use this for sorting projctActions.
                            log.Debug("Informing BEFORE-Managers for Project Load: {0}", filename);
                            // Managers are informed in three passes around project.loadProject.
                            // LoadTime is a bit set, so one manager can take part in several
                            // passes.
                            KernelRunManager.getInstance().DoManagerTopDown(m =>
                            {
                                var manager = m as ILumosProjectManager;
                                if (manager != null && (manager.LoadTime & ELoadTime.BEFORE_CONTAINERS) != 0)
                                    manager.loadProject(context, ELoadTime.BEFORE_CONTAINERS);
                                return true;
                            }
                            );

                            log.Debug("Loading Project {0} from {1}.", Project.ID, filename);
                            project.loadProject(context);

                            log.Debug("Informing AFTER-Managers for Project Load: {0}", filename);
                            KernelRunManager.getInstance().DoManagerTopDown(m =>
                            {
                                var manager = m as ILumosProjectManager;
                                if (manager != null && (manager.LoadTime & ELoadTime.AFTER_CONTAINERS) != 0)
                                    manager.loadProject(context, ELoadTime.AFTER_CONTAINERS);
                                return true;
                            }
                            );

                            log.Debug("Informing AT_END-Managers for Project Load: {0}", filename);
                            KernelRunManager.getInstance().DoManagerTopDown(m =>
                            {
                                var manager = m as ILumosProjectManager;
                                if (manager != null && (manager.LoadTime & ELoadTime.AT_END) != 0)
                                    manager.loadProject(context, ELoadTime.AT_END);
                                return true;
                            }
                            );

                            // Save project Todos.
                            if (context.Todos.NotEmpty())
                                project.ToDos = project.ToDos.NullToEmpty().Union(context.Todos).ToArray();

                            // Errors abort the load and the project is closed in the catch
                            // handler. Warnings also throw, but the project stays loaded in state
                            // LOADED and ProjectLoaded is not raised.
                            if (context.HasErrors)
                            {
                                var loadException = new ProjectLoadException("Errors in Project")
                                {
                                    Error = EErrorType.ERROR,
                                    IOErrors = context.Errors.ToArray()
                                };
                                throw loadException;
                            }

                            // Load Success!
                            project.State = EProjectState.LOADED;
                            if (!context.HasWarnings)
                            {
                                log.Debug("Project {0} successfull loaded!", filename);
                                OnProjectLoaded();
                                return true;
                            }

                            var loadException2 = new ProjectLoadException("Warnings in Project")
                            {
                                Error = EErrorType.WARN,
                                IOErrors = context.Errors.ToArray()
                            };
                            throw loadException2;
                        }
                    }
                    catch (ProjectLoadException e)
                    {
                        // Only error-level load exceptions close the project, so a warning leaves
                        // a usable project while still reporting to the caller.
                        if (e.Error == EErrorType.ERROR) closeProject(sessionName, false);
                        log.Warn("Error when loading Project {0}: {1}", e, filename, e.Message);
                        e.IOErrors.Log(log);
                        throw;
                    }
                    catch (Exception e)
                    {
                        log.Warn("Error when loading Project {0}: {1}", e, filename, e.Message);
                        // Any other exception, including one thrown by a manager, always closes
                        // the partly loaded project without asking sessions.
                        closeProject(sessionName, false);
                        throw;
                    }
                    finally
                    {
                        // The handler is detached in every case, so a later change on this context
                        // no longer raises ProjectLoadStatus.
                        context.Errors.Log(log);
                        context.ContextChanged -= LoadContext_ContextChanged;
                    }
                }

                // This is reached when the resource load returned false, or when the close before
                // the load was vetoed.
                log.Warn("Unable to load Project {0}.", filename);
                return false;
            }
        }

        /// <summary>
        /// Handles the <see cref="ILumosIOContext.ContextChanged"/> event and forwards it to the <see cref="ProjectLoadStatus"/>
        /// </summary>
        /// <param name="sender">the event sender</param>
        /// <param name="e">the event args containing the information</param>
        private void LoadContext_ContextChanged(object sender, ContextChangedEventArgs e)
        {
            // Every property change on the load context is forwarded as a status message, for
            // example to a splash screen.
            ProjectLoadStatus?.Invoke(new GenericStringMessage(e.Property, e.NewValue));
        }

        /// <summary>
        /// Saves a project
        /// </summary>
        /// <param name="filename">the project filename to save to</param>
        /// <param name="sessionName">tha session that tries to accomp=lish the action</param>
        /// <returns>the success of the operation</returns>
        public bool saveProject(String filename, String sessionName)
        {
            return saveProject(filename, (Stream)null, sessionName);
        }

        /// <summary>
        /// Saves a project to a file
        /// </summary>
        /// <param name="name">the project filename to save</param>
        /// <param name="outputStream">the output stream of the project file to save</param>
        /// <param name="sessionName">tha session that tries to accomp=lish the action</param>
        /// <returns>the success of the operation</returns>
        private bool saveProject(string name, Stream outputStream, String sessionName)
        {
            lock (projectLoadLocker)
            {
                if (IsProjectLoaded)
                {
                    log.Debug("Session {0} is saving Project {2} to {1}.",
                        sessionName,
                        name,
                        ProjectData.ProjectName);
                    LumosIOContext context = new LumosIOContext(Project.ID, Project.ProjectFileVersion);
                    // This defines which information is forwarded to the GUI Splash
                    context.ContextChanged += SaveContext_ContextChanged;
                    context.Picture = "Compress.gif";

                    try
                    {
                        // Managers save bottom-up. A failing manager is only logged, so the rest
                        // of the project is still saved.
                        KernelRunManager.getInstance().DoManagerButtomUp(m =>
                        {
                            if (m is ILumosProjectManager)
                            {
                                try
                                {
                                    ((ILumosProjectManager)m).saveProject(context);
                                }
                                catch (Exception e)
                                {
                                    log.Error(String.Format("Can't save content of {0}", ((ILumosProjectManager)m).ManagerName),
                                        e);
                                }
                            }
                            return true;
                        }
                        );

                        Project.saveProject(context);

                        IProjectResourceManager resMgr = ResourceManager.getInstance();
                        // The result of the resource save is returned, and an exception also
                        // makes this method return false.
                        bool success = resMgr.saveProject(name, context);
                        // save successfull
                        context.ActualMessage = @"Project successfully saved. Data is transported to GUI";
                        context.Picture = "FileCopy.gif";
                        return success;
                    }
                    catch (Exception e)
                    {
                        // Every exception is swallowed here and turned into a false return, which
                        // the autosave uses to log a failure.
                        log.Error("Error at save Project, try to load a previous Version", e);
                        context.ActualMessage = "Error at save Project, try to load a previous Version";
                    }
                    finally
                    {
                        context.Errors.Log(log);
                        context.ContextChanged -= SaveContext_ContextChanged;
                    }
                }
                return false;
            }
        }

        /// <summary>
        /// Handles the <see cref="ILumosIOContext.ContextChanged"/> event and forwards it to the <see cref="ProjectSaveStatus"/>
        /// </summary>
        /// <param name="sender">the event sender</param>
        /// <param name="e">the event args containing the information</param>
        private void SaveContext_ContextChanged(object sender, ContextChangedEventArgs e)
        {
            ProjectSaveStatus?.Invoke(new GenericStringMessage(e.Property, e.NewValue));
        }

        /// <summary>
        /// Gets <value>true</value> if no Projkect is loaded
        /// </summary>
        public bool IsProjectClosed => Project == null;

        /// <summary>
        /// Gets <value>true</value> if the project has been loaded and has not been closed.
        /// </summary>
        public bool IsProjectLoadedNonClosing
        {
            get
            {
                // LOADING also counts here, so managers asked during load see the project as
                // usable. IsProjectLoadedFinished accepts only LOADED.
                if (!IsProjectLoaded || IsProjectClosed) return false;
                return Project != null &&
                       (Project.State == EProjectState.LOADED || Project.State == EProjectState.LOADING);
            }
        }

        /// <summary>
        /// Gets <value>true</value> if the project has been loaded and has not been closed.
        /// </summary>
        public bool IsProjectLoadedFinished
        {
            get
            {
                if (!IsProjectLoaded || IsProjectClosed) return false;
                return Project != null && Project.State == EProjectState.LOADED;
            }
        }

        /// <summary>
        /// Gets <value>true</value> if any Project is loaded and has not been closed.
        /// </summary>
        public bool IsProjectLoaded
        {
            get
            {
                return _isProjectLoaded;
            }
            private set
            {
                lock (projectLoadLocker)
                {
                    _isProjectLoaded = value;
                }
            }
        }

        /// <summary>
        /// Register a <see cref="IProjectResource`T">Project Resource</see>
        /// </summary>
        /// <typeparam name="T">the resource <see cref="IProjectItem" />Type</typeparam>
        /// <param name="name">the name of the new <see cref="IProjectResource">Project Resource</see></param>
        /// <param name="managedTreeNodeName">the managed <see cref="IProjectItem"/> Name</param>
        /// <param name="owner">the <see cref="IProjectResourceUser"/></param>
        /// <param name="contentDescription">the name of the content</param>
        /// <returns>the new <see cref="IProjectResource">Project Resource</see></returns>
        public IProjectResource<T> registerProjectResource<T>(string name,
            string managedTreeNodeName,
            IProjectResourceUser<T> owner, string contentDescription)
            where T : class, IProjectItem
        {
            // Registration locks the list itself, not projectLoadLocker, so it can interleave with
            // a load. A resource registered during a load still gets a container if Project is
            // already set.
            lock (projectResources)
            {
                var meta = new LumosResourceMetadata(name, ELumosResourceType.PROJECT);
                // Names must be unique. Metadata equality decides whether an entry is a duplicate.
                if (projectResources.Any(c => c.Metadata.Equals(meta)))
                    throw
                        new AlreadyRegisteredException(
                            "A Project Resource with this name is already registered: " + name);

                var res = new ProjectResource<T>(meta, managedTreeNodeName, owner, contentDescription);
                projectResources.Add(res);

                // A resource registered while a project is open is attached at once, so it does
                // not have to wait for the next load.
                if (Project != null)
                {
                    Project.AddProjectContainer(res.getNewProjectContainer(Project.ID));
                }

                return res;
            }
        }

        /// <summary>
        /// Create a new Project using an emptyy Project template Project definition
        /// </summary>
        /// <param name="sessionName">tha session that tries to accomp=lish the action</param>
        /// <returns>the success of the operation</returns>
        public bool newProject(String sessionName)
        {
            LumosResourceMetadata meta = new LumosResourceMetadata("DefaultProject.zip", ELumosResourceType.DEFAULT_PROJECT);
            // The built-in template is the fallback. A DefaultProject.zip among the
            // default-project resources overrides it.
            byte[] data = Resources.DefaultProject;

            bool dataLoaded = false;

            if (ResourceManager.getInstance().existsResource(EResourceType.DEFAULT_PROJECT, meta))
            {
                data = ResourceManager.getInstance()
                    .loadResource(EResourceAccess.USER_EXT_CHDIR, EResourceType.DEFAULT_PROJECT,
                        meta).RawData;
                dataLoaded = true;
                log.Debug("Loading DefaultProject from DefaultProject.zip. Size: {0}",
                    data.Length);
            }
            else
                log.Debug("Loading DefaultProject from internal Resources. Size: {0}",
                    data.Length);
            string tmprs = ResourceManager.getInstance().getTempResourceFilename();
            string tmpRsFile = ResourceManager.getInstance().saveResource(
                EResourceType.TEMPORARY,
                new LumosResource(tmprs, data));
            try
            {
                // loadId false gives the template project a new ID instead of the one stored in
                // the zip.
                bool success = loadProject(tmpRsFile, null, sessionName, false);
                // A failing built-in template means the program cannot produce a project at all,
                // so it is either returned as is or escalated below.
                if (success || !dataLoaded)
                    return success;
                else
                    log.Warn("Unable to load DefaultProject.zip. Fallback to empty default project.");
            }
            catch (Exception e)
            {
                if (dataLoaded)
                {
                    log.Warn("DefaultProject.zip has errors. Fallback to empty default project.");

                    using (var channel = new GenericKernelToUIChannel(
                        "Kernel")
                    {
                        Topic = DummyT._("DefaultProject.zip has errors"),
                        Type = ECommunicationChannelType.BOX,
                        Urgency = EChannelUrgency.WARN
                    })
                    {
                        channel.SendMessage(
                            DummyT._("DefaultProject.zip has errors. Fallback to empty default project."), null);
                    }
                }
                else
                {
                    log.Fatal("Default Project generates errors on Load. This is certaily a bug!",
                        e);
                    // A load exception of warning level also reaches here and would raise a kernel
                    // panic for the built-in template.
                    throw new KernelPanicException(
                        "Default Project generates errors on Load. This is certaily a bug!", e);
                }
            }
            // There was an error loading the DefaultProject.zip Project. Fallback.
            data = Resources.DefaultProject;
            log.Debug("Loading DefaultProject from internal Resources. Size: {0}",
                data.Length);
            // The same temporary resource name is reused, so the faulty user template's data is
            // overwritten by the built-in one.
            tmpRsFile = ResourceManager.getInstance().saveResource(
                EResourceType.TEMPORARY,
                new LumosResource(tmprs, data));
            return loadProject(tmpRsFile, null, sessionName, false);

        }

        /// <summary>
        /// Gets all project defined <see cref="IProjectResource">Resources</see>
        /// </summary>
        /// <param name="projectId">the id of the current project</param>
        /// <returns>a list of <see cref="IProjectContainer">Project Resources</see></returns>
        private ReadOnlyCollection<IProjectContainer> getContainers(string projectId)
        {
            lock (projectResources)
            {
                return projectResources.Select(c => c.getNewProjectContainer(projectId)).ToList().AsReadOnly();
            }
        }

        #region Properties

        #region Events

        public event PropertyChangedEvent PropertyChanged;

        private void OnPropertyChanged(PropertyChangedEventArgs args)
        {
            PropertyChanged?.Invoke(this, args);
        }

        #endregion

        #region ProjectEvents

        private void OnProjectLoaded()
        {
            ProjectLoaded?.Invoke(this, EventArgs.Empty);
        }

        #endregion
        #endregion

        private readonly List<IProjectResource> projectResources = new List<IProjectResource>();

        /// <summary>
        /// Gets currently loaded project <see cref="IProject">Project Container</see>
        /// </summary>
        internal IProject Project
        {
            get
            {
                return _project;
            }
            private set
            {
                lock (projectLoadLocker)
                {
                    // The old project is disposed only when the reference actually changes.
                    // Assigning the same instance again leaves it alive.
                    if (!LumosTools.EqualsReferential(_project, value))
                    {
                        var oldproj = _project;
                        _project = value;
                        if (oldproj != null)
                            oldproj.Dispose();
                    }
                }
                // The change event is raised outside the lock, so handlers that take other locks
                // cannot deadlock against loading threads that hold it.
                OnPropertyChanged(new PropertyChangedEventArgs("Project", null));
            }
        }

        private IProject _project;
        private bool _isProjectLoaded;

        private readonly object projectLoadLocker = new object();

        private ILumosRunable _projectAutoSaveThread;
        #region IManager
        void IManager.initialize()
        {
            NamingManager.getInstance().registerMapping("ProjectManager",
                new LumosNamingLookup(lookupProjectManager));
            NamingManager.getInstance().registerMapping("Project",
                new LumosNamingLookup(lookupProject));
            MessageManager.getInstance().registerMessageProducer(this);
            // The autosave thread is created before initializeManager but started after it, so its
            // first run sees an initialized manager.
            _projectAutoSaveThread = ThreadManager.getInstance().ProcessAction(
                ProcessAutoSave,
                EActionType.THREAD, 0);
            _projectAutoSaveThread.Name = "Project Autosave";
            initializeManager();
            _projectAutoSaveThread.Start();
        }

        void IManager.shutdown()
        {
            // The manager is shut down first, so the autosave loop ends on its next return, which
            // can be up to 5 minutes later.
            shutdownManager();
            NamingManager.getInstance().deregisterMapping("ProjectManager");
            NamingManager.getInstance().deregisterMapping("Project");
            try
            {
                MessageManager.getInstance().deregisterMessageProducer(this);
            }
            catch (NotRegisteredException)
            {
            }
        }

        bool IManager.IsInitialized => base.IsInitialized;

        ReadOnlyCollection<Type> IManager.ManagerDependencies
        {
            get
            {
                return
                    new List<Type>
                    {
                        typeof (ResourceManager), 
                        typeof (NamingManager),
                        typeof (MessageManager),
                        typeof (SettingsManager),
                        typeof (ThreadManager)
                    }.AsReadOnly();
            }
        }
        #endregion
        #region IService
        void IService.startService()
        {
            // A new project is created only when the CPU_GPU correlation flag is clear. A failure
            // is logged, and the service is still started.
            if ((KernelRunManager.getInstance().CorrelationMode & ECorrelationMode.CPU_GPU) == 0)
            {
                try
                {
                    newProject(Session.KERNEL_SESSION_NAME);
                }
                catch (Exception e)
                {
                    log.Error("Unable to load new Project on Kernel Start! {0}", e, e.Message);
                }
            }
            base.startService();
        }

        void IService.stopService()
        {
            base.stopService();
        }

        string IService.ServiceName => base.ServiceName;

        bool IService.IsStarted => base.IsStarted;

        ReadOnlyCollection<Type> IService.ServiceDependencies
        {
            get
            {
                return
                    new List<Type>
                    {
                        typeof (ResourceManager),
                        typeof (SessionManager)
                    }.AsReadOnly();
            }
        }
        #endregion
        #region IMessageProducer
        string IMessageProducer.ProducerID => "ProjectManager";

        #endregion
        #region ILookupable
        public event EventHandler Disposed;

        public string FQN => "/ProjectManager"; // No Child Objects

        #endregion
        #region AutoSave
        /// <summary>
        /// This is the body of the autosave thread. It appears to run repeatedly for as long as it
        /// returns true, and returning IsInitialized ends the loop after shutdown.
        /// </summary>
        private bool ProcessAutoSave(RunContext ctx)
        {
            int tf;
            if (!IsProjectLoaded ||
                !SettingsManager.getInstance().getSetting(ESettingsType.APPLICATION_SETTING,
                    ProjectSettings.PROJECT_AUTO_SAVE_ENABLED, false) ||
                (tf = SettingsManager.getInstance().getSetting<int>(
                    ESettingsType.APPLICATION_SETTING, ProjectSettings.PROJECT_AUTO_SAVE_INTERVAL,
                    false)) <= 0)
            {
                // This waits while no project is loaded, autosave is off, or the interval is not
                // positive. Settings are read again on the next run.
                Thread.Sleep(TimeSpan.FromMinutes(5));
            }
            else if (SettingsManager.getInstance().getSetting(ESettingsType.APPLICATION_SETTING,
                ProjectSettings.PROJECT_AUTO_SAVE_SUSPEND_ON_ACTIVITY, false) &&
                     SceneListManager.getInstance().SceneLists.Any(c => c.State != ESceneListState.SHUTDOWN))
            {
                // Wait for devices to shutdown. Otherwise timing could be corrupted
                Thread.Sleep(60000);
            }
            else
            {
                // tf is assigned only when the first branch's condition was evaluated fully and
                // came out false. That makes it valid here, because reaching this branch requires
                // that.
                TimeSpan span = DateTime.Now - ProjectData.LastSaveDate;
                if (span > TimeSpan.FromMinutes(tf))
                {
                    // Time to AutoSave!
                    string pn = ProjectData.ProjectName;
                    var filename = FileDatasourceConstants.getAutosaveProjectFilename(pn);
                    var success = saveProject(FileDatasourceConstants.getRelativePath(EResourceType.PROJECT_AUTOSAVE, filename, false),
                        Session.KERNEL_SESSION_NAME);

                    if (!success)
                        log.Warn("Autosaving Project {0} NOT successful", pn);
                    else
                    {
                        log.Info("Autosaving Project {0} successful", pn);
                        // Loosk for old autosaved files. Delete all Files that exceed limits.
                        int iKeep = SettingsManager.getInstance().getSetting<int>(ESettingsType.APPLICATION_SETTING,
                            ProjectSettings.PROJECT_AUTO_SAVE_KEEP_FILES, false);
                        int iMaxSpace = SettingsManager.getInstance().getSetting<int>(ESettingsType.APPLICATION_SETTING,
                            ProjectSettings.PROJECT_AUTO_SAVE_MAX_MB, false);
                        // A keep count of zero or less turns off pruning by count.
                        if (iKeep > 0)
                        {
                            // Only this project's autosaves match: the file name's project part,
                            // then the "yyyyMMdd_HHmmss.zip" stamp that getAutosaveProjectFilename adds.
                            string own = "^" + Regex.Escape(filename.Substring(0, filename.Length - "yyyyMMdd_HHmmss.zip".Length)) + @"\d{8}_\d{6}\.zip$";
                            List<LumosResourceMetadata> resources =
                                ResourceManager.getInstance()
                                    .allResources(EResourceType.PROJECT_AUTOSAVE)
                                    .Where(c => Regex.IsMatch(c.Name, own) && !c.Name.Equals(filename))
                                    .OrderBy(c => c.ChangeDate).ToList();
                            // Only files older than the newest iKeep are touched, because the list
                            // is ordered oldest first. The file just written is excluded by the
                            // filter, so it always survives.
                            while (resources.Count > iKeep)
                            {
                                LumosResourceMetadata m = resources[0];
                                ResourceManager.getInstance()
                                    .saveResource(EResourceType.PROJECT_AUTOSAVE, new LumosResource(m.Name, new byte[]{}));
                                resources.RemoveAt(0);
                            }
                        }
                        if (iMaxSpace > 0)
                        {
                            // Unlike the count limit, this check covers autosaves of every
                            // project, except the one just written. The largest files go first,
                            // and the oldest first among files of equal size.
                            List<LumosResourceMetadata> resources =
                                ResourceManager.getInstance()
                                    .allResources(EResourceType.PROJECT_AUTOSAVE)
                                    .Where(c => !c.Name.Equals(filename))
                                    .OrderByDescending(c => c.FileSize).ThenBy(c => c.ChangeDate).ToList();
                            // The setting is in megabytes and is converted to bytes here, using
                            // long arithmetic.
                            long maxsize = iMaxSpace*1024L*1024L;
                            // Each leftover autosave file is saved with no data, which the
                            // datastore takes as deleting it, so its size drops out of the sum.
                            // The loop stops once the remaining total fits, or when the list is
                            // empty, because an empty Sum is 0. Example: iMaxSpace 2 gives 2097152
                            // bytes, and files of 1.5 MB and 1 MB cause the 1.5 MB file to be
                            // deleted first.
                            while (resources.Sum(c => c.FileSize ?? 0) > maxsize)
                            {
                                LumosResourceMetadata m = resources[0];
                                ResourceManager.getInstance()
                                    .saveResource(EResourceType.PROJECT_AUTOSAVE, new LumosResource(m.Name, new byte[]{}));
                                resources.RemoveAt(0);
                            }
                        }
                    }
                    // This short pause follows every save attempt, including a failed one, so a
                    // failing save is retried at most once per minute.
                    Thread.Sleep(TimeSpan.FromMinutes(1)); // not every run.
                }
                else
                {
                    // This is the time left until the next autosave is due. Example: tf = 10 and 4
                    // minutes since the last save gives 360000 ms, and 90% of that sleeps for
                    // 324000 ms, which is then capped at 300000.
                    int restsleep = (tf*60*1000) - (int) span.TotalMilliseconds;
                    // sleep at most limits;
                    int sleep = (int) LumosTools.Limit(restsleep*0.9, 500, 5*60*1000);
                    Thread.Sleep(sleep);
                }
            }

            return IsInitialized;
        }
        #endregion
    }
}
