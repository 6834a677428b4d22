/*
 * Keeps the application-wide and per-project settings trees plus named default configurations, and
 * connects them to the naming, resource, message and project subsystems. As a manager, initialize
 * registers four naming lookups and loads or creates the application config tree. It then hooks
 * the project default-configuration resource and registers the built-in and module settings before
 * handing over to the base class; shutdown reverses this and saves the application tree. As a
 * service, startService reads application default configurations from their own file and
 * stopService writes them back. The project tree is loaded in loadProject, dropped in
 * closeProject, and getLumosResource gives the base class either tree by ESettingsType.
 */
#region Using Directives

using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Reflection;
using org.symefen.lumos.Kernel.DefaultConfiguration;
using org.symefen.lumos.Kernel.Exceptions;
using org.symefen.lumos.Kernel.Executor;
using org.symefen.lumos.Kernel.GUISession;
using org.symefen.lumos.Kernel.HAL;
using org.symefen.lumos.Kernel.Input.v2;
using org.symefen.lumos.Kernel.Messaging;
using org.symefen.lumos.Kernel.Messaging.Message;
using org.symefen.lumos.Kernel.Messaging.Producer;
using org.symefen.lumos.Kernel.Naming;
using org.symefen.lumos.Kernel.Project;
using org.symefen.lumos.Kernel.PropertyType;
using org.symefen.lumos.Kernel.PropertyType.Converter;
using org.symefen.lumos.Kernel.Resource;
using org.symefen.lumos.Kernel.Run;
using org.symefen.lumos.Kernel.Scene.Fanning;
using org.symefen.lumos.Kernel.SceneList;
using org.symefen.lumos.Kernel.SceneList.ValuesStack;
using org.symefen.lumos.Kernel.Timecode;
using org.symefen.lumos.Kernel.Timecode.Tracks;
using Lumos.GUI.Windows.LiveView;
using Lumos.GUI.Windows.TimecodePlayer;
using LumosLIB.Attributes;
using LumosLIB.Kernel.Log;
using LumosLIB.Tools;
using LumosLIB.Tools.I18n;

#endregion

namespace org.symefen.lumos.Kernel.Settings {
    /// <summary>
    ///     Manager for application and project settings
    /// </summary>
    public sealed class SettingsManager : AbstractSettingsManager, ILumosProjectManager, ILumosService, IProjectResourceUser<IDefaultConfiguration>, IMessageProducer {
        /// <summary>
        ///     Logger
        /// </summary>
        private static readonly ILumosLog log = LumosLogger.getInstance(typeof(SettingsManager));

        /// <summary>
        ///     Singleton instance
        /// </summary>
        private static readonly SettingsManager instance = new SettingsManager();

        /// <summary>
        ///     File for settings for the application
        /// </summary>
        private static readonly LumosResourceMetadata applicationSettingsFile = new LumosResourceMetadata("ApplicationConfig.xml",
                                                                                                          ELumosResourceType.MANAGED_XML);

        /// <summary>
        ///     File for settings for the project
        /// </summary>
        private static readonly LumosResourceMetadata projectSettingsFile = new LumosResourceMetadata("ProjectConfig.xml", ELumosResourceType.MANAGED_XML);

        /// <summary>
        ///     Resource for application settings
        /// </summary>
        private LumosResource settingsApplication;

        /// <summary>
        ///     Resource for project settings
        /// </summary>
        private LumosResource settingsProject;

        /// <summary>
        ///     Resource für application default configurations
        /// </summary>
        private LumosResource _appDefConf;

        /// <summary>
        ///     Project Resource for Default Configurations
        /// </summary>
        private IProjectResource<IDefaultConfiguration> _projectDefaultConfigurations;

        /// <summary>
        ///     Application Default Configurations by name
        /// </summary>
        private Dictionary<string, IDefaultConfiguration> _applicationDefaultConfigurations = new Dictionary<string, IDefaultConfiguration>();

        /// <summary>
        /// Private so the static instance field holds the only object; nothing is set up here, all
        /// wiring happens in IManager.initialize and IService.startService.
        /// </summary>
        private SettingsManager() { }

        /// <summary>
        ///     Method for other classes to access the manager
        /// </summary>
        /// <returns> The singleton object of the SettingsManager </returns>
        public static SettingsManager getInstance() { return instance; }

        ///<summary>
        /// Event for Default Configuration Changes
        ///</summary>
        public LumosMessageEvent OnDefaultConfigurationChanged;

        /// <summary>
        ///     Event when a setting is changed
        /// </summary>
        public event LumosMessageEvent OnSettingChangedMsg;

        #region Implementation of IManager

        /// <summary>
        ///     Initializes the manager and all its variables, if needed
        /// </summary>
        void IManager.initialize() {
            // Each naming prefix is bound to one of the lookup methods below; shutdown deregisters
            // exactly these four names.
            NamingManager.getInstance().registerMapping("SettingsManager", lookupSettingsManager);
            NamingManager.getInstance().registerMapping("Setting", lookupSetting);
            NamingManager.getInstance().registerMapping("ApplicationDefaultConfiguration", lookupApplicationDefaultConfiguration);
            NamingManager.getInstance().registerMapping("ProjectDefaultConfiguration", lookupProjectDefaultConfiguration);

            // When the file is missing a warning is logged and an empty tree rooted at "Config" is
            // used instead, so the registerSetting calls below always have an application resource
            // to work on.
            if (ResourceManager.getInstance().existsResource(EResourceType.CONFIG, applicationSettingsFile))
                settingsApplication = ResourceManager.getInstance().loadResource(EResourceAccess.READ_ONLY, EResourceType.CONFIG, applicationSettingsFile);
            else {
                log.Warn("{0} File not found!", applicationSettingsFile.Name);
                settingsApplication = new LumosResource(applicationSettingsFile.Name, new ManagedTreeItem("Config"));
            }

            // Registered as a producer under ProducerID, which is the manager name; shutdown
            // tolerates this registration being absent.
            MessageManager.getInstance().registerMessageProducer(this);

            // Registers this object as the IProjectResourceUser for the project
            // default-configuration file, so SaveItem, LoadItem, FillItem, AfterFill and Skip
            // further down are the callbacks that persist and restore these items.
            _projectDefaultConfigurations = ProjectManager.getInstance()
                                                          .registerProjectResource<IDefaultConfiguration>("ProjectDefaultConfiguration.xml",
                                                                                                          "ProjectDefaultConfigurations",
                                                                                                          this,
                                                                                                          "Project Default Configurations");
            // Only additions for the current project are forwarded as an ADD change message; items
            // from other projects are ignored.
            _projectDefaultConfigurations.ItemAdded += (sender, args) => {
                if (args.CurrentProject)
                    OnDefaultConfigurationAdded(args.Item);
            };
            // Mirrors the ItemAdded handler: only removals for the current project produce a
            // REMOVE change message.
            _projectDefaultConfigurations.ItemRemoved += (sender, args) => {
                if (args.CurrentProject)
                    OnDefaultConfigurationRemoved(args.Item);
            };



            // common settings
            registerSetting(new SettingsMetadata(ESettingsRegisterType.COMPLETE, "Settings:General", DummyT._("DMX Framerate"), "RUN.DMX_FRAMERATE", string.Empty)
            {
                Min = 1, Max = 50
            }, 44);
            // Boolean settings take their type from the default value passed; this one starts
            // disabled.
            registerSetting(new SettingsMetadata(ESettingsRegisterType.COMPLETE, "Settings:General", DummyT._("Cyclic Resend Full Universe"), "RUN.CYCLIC_RESEND_UNIVERSE",
                                                 string.Empty), false);
            registerSetting(
                new SettingsMetadata(ESettingsRegisterType.COMPLETE, "Settings:General", DummyT._("Global Enable DMX Interface Heartbeat"),
                                     "DMX.GLOBAL_ENABLE_HEARTBEAT",
                                     string.Empty), true);

            // One category sequence is shared by the three parallelism settings below so they are
            // grouped under the same heading.
            System.Collections.Generic.IEnumerable<string> parallelismCategories = DummyT._("Parallelization").ToEnumerable();
            // Allowed values are the TAttribute texts of EParallelizeMode, so the stored value is
            // one of those display strings; the default is the string "Allowed".
            registerSetting(new SettingsMetadata(ESettingsRegisterType.COMPLETE, "Settings:General", parallelismCategories, DummyT._("DMX Parallel Mode"),
                                                 ThreadManager.MAIN_RUNNABLE_MODE_SETTING, string.Empty,
                                                 EnumHelper.GetAttributesFromEnumValues<TAttribute, EParallelizeMode>().Select(c => c.Text).ToArray())
                                     , "Allowed");
            // Defaults to the machine's processor count with a minimum of 1 and no upper bound.
            registerSetting(new SettingsMetadata(ESettingsRegisterType.COMPLETE, "Settings:General", parallelismCategories, DummyT._("DMX Parallel Count"),
                                                 ThreadManager.MAIN_RUNNABLE_DEGREE_SETTING,
                                                 string.Empty) { Min = 1 },
                                     Environment.ProcessorCount);
            // Its default is the processor count minus one, passed through Limit with bounds 1 and
            // 4, so one processor is left out of the default; the description marks that a restart
            // is required for changes to apply.
            registerSetting(new SettingsMetadata(ESettingsRegisterType.COMPLETE, "Settings:General", parallelismCategories, DummyT._("Input Assignment Parallel Count"),
                                                 InputManager.GRAPH_PROCESS_DEGREE_SETTING, DummyT._("Restart required")) {
                                                     Min = 1
                                                 },
                                     (Environment.ProcessorCount - 1).Limit(1, 4));

            // input assignment settings

            registerSetting(new SettingsMetadata(ESettingsRegisterType.READ_ONLY, "Settings:DeviceInput", DummyT._("Selection Mode"), "DEVICE_INPUT.SELECTION_MODE",
                                                 string.Empty,
                                                 EnumHelper.GetAttributesFromEnumValues<TAttribute, ESelectionMode>().Select(c => c.Text).ToArray()),
                            ESelectionMode.Additiv.ToString());

            // kernel settings

            registerSetting(new SettingsMetadata(ESettingsRegisterType.COMPLETE, "Settings:General", DummyT._("Freeze on Shutdown"), "KERNEL.FREEZE_ON_SHUTDOWN",
                                                 string.Empty), false);
            // ForceHidden keeps this out of the normal settings view; the default timeout is 1000
            // milliseconds.
            registerSetting(new SettingsMetadata(ESettingsRegisterType.ForceHidden, "Settings:General", DummyT._("Connection Ping Timeout [ms]"), "CONNECTION.PING_TIMEOUT",
                                                 string.Empty), 1000);

            // setting from modules
            HALSettings.initialize();
            // HALSettings.initialize runs first so its Settings are populated; the four module
            // lists are then registered in order HAL, programmer, project, autoprepare.
            foreach (Pair<SettingsMetadata, object> s in HALSettings.Settings.Concat(ProgrammerSettings.Settings).Concat(ProjectSettings.Settings)
                                                                    .Concat(AutoprepareSettings.Settings)) {
                // Type switch on the boxed default picks the matching registerSetting overload; a
                // default of any other type throws NotImplementedException and stops initialize,
                // and a null default fails on GetType.
                if (s.Right is string)
                    registerSetting(s.Left, (string)s.Right);
                else if (s.Right is bool)
                    registerSetting(s.Left, (bool)s.Right);
                else if (s.Right is int)
                    registerSetting(s.Left, (int)s.Right);
                else
                    throw new NotImplementedException(string.Format("typeswitch not implemented for type {0}", s.Right.GetType()));
            }

            // Runs only after every setting above is registered, so the base class sees the
            // complete set.
            initializeManager();
        }

        /// <summary>
        ///     Shutsdown the manager and all its variables, if needed
        /// </summary>
        void IManager.shutdown() {
            // The base shutdown runs before the application tree is saved, and the tree is saved
            // even when it was created empty in initialize.
            shutdownManager();

            ResourceManager.getInstance().saveResource(EResourceType.CONFIG, settingsApplication);

            NamingManager.getInstance().deregisterMapping("ApplicationDefaultConfiguration");
            NamingManager.getInstance().deregisterMapping("ProjectDefaultConfiguration");
            NamingManager.getInstance().deregisterMapping("SettingsManager");
            NamingManager.getInstance().deregisterMapping("Setting");
            // A missing producer registration is swallowed so shutdown still completes.
            try {
                MessageManager.getInstance().deregisterMessageProducer(this);
            } catch (NotRegisteredException) {
            }
        }

        /// <summary>
        ///     Returns a list of dependencies of the manager
        /// </summary>
        ReadOnlyCollection<Type> IManager.ManagerDependencies {
            // Lists exactly the managers used in initialize; a new read-only list is built on
            // every access.
            get {
                List<Type> dependencies = new List<Type> {
                    typeof(NamingManager), typeof(ResourceManager), typeof(MessageManager)
                };
                return dependencies.AsReadOnly();
            }
        }

        /// <summary>
        ///     Naming Entry for the manager
        /// </summary>
        /// <param name="parts">Name-Parts</param>
        /// <param name="pointer">Index-Pointer</param>
        private object lookupSettingsManager(string[] parts, int pointer) { return this; }

        /// <summary>
        ///     Naming Entry for settings
        /// </summary>
        /// <param name="parts">Name-Parts</param>
        /// <param name="pointer">Index-Pointer</param>
        private object lookupSetting(string[] parts, int pointer) {
            // Needs a type part plus at least one name part, otherwise null is returned; e.g.
            // parts {"project","DMX","X"} with pointer 0 gives type PROJECT and name "DMX.X".
            if (parts.Length <= pointer + 1)
                return null;

            // The part is upper-cased before parsing, so "project" matches PROJECT; a part that
            // names no ESettingsType makes Enum.Parse throw ArgumentException.
            ESettingsType type = (ESettingsType)System.Enum.Parse(typeof(ESettingsType), parts[pointer].ToUpperInvariant());
            string name = null;
            // Joins all remaining parts with dots, rebuilding a dotted setting name that the
            // naming path split apart.
            for (int i = pointer + 1; i < parts.Length; i++) {
                if (name == null)
                    name = parts[i];
                else
                    name += ("." + parts[i]);
            }
            // Passes null as the third argument of the base class's getUnregisteredSetting.
            return getUnregisteredSetting(type, name, null);
        }

        /// <summary>
        /// With no parts left the whole project list is returned in its GUI form; otherwise the
        /// next part is taken as a configuration name and the rest of the path is resolved by that
        /// configuration, and an unknown name yields null.
        /// </summary>
        private object lookupProjectDefaultConfiguration(string[] parts, int pointer) {
            if (parts.Length == pointer)
                return GUIProjectDefaultConfigurations;
            IDefaultConfiguration config = GetProjectDefaultConfiguration(parts[pointer]);
            if (config != null)
                return config.lookupDefaultConfiguration(parts, pointer + 1);
            return null;
        }

        /// <summary>
        /// Same resolution as the project lookup but against the application configurations kept in
        /// the dictionary.
        /// </summary>
        private object lookupApplicationDefaultConfiguration(string[] parts, int pointer) {
            if (parts.Length == pointer)
                return GUIApplicationDefaultConfigurations;
            IDefaultConfiguration config = GetApplicationDefaultConfiguration(parts[pointer]);
            if (config != null)
                return config.lookupDefaultConfiguration(parts, pointer + 1);
            return null;
        }
        #endregion

        #region Implementation of ILumosProjectManager

        /// <summary>
        ///     Time the ProjectManager will run
        /// </summary>
        ELoadTime ILumosProjectManager.LoadTime { get { return ELoadTime.BEFORE_CONTAINERS; } }

        /// <summary>
        ///     Flag for unsaved changes
        /// </summary>
        public bool Dirty { get; private set; }

        /// <summary>
        ///     Project loading
        /// </summary>
        /// <param name="context">IOContext of the loading</param>
        /// <param name="time">Time the function was called</param>
        /// <exception cref="LumosException">throws LumosException if things go wrong</exception>
        void ILumosProjectManager.loadProject(LumosIOContext context, ELoadTime time) {
            // Sets the status text of the loading context before the file is read.
            context.ActualMessage = "Loading Settings";

            // Unlike the application file, a missing project file is replaced by an empty "Config"
            // tree without a warning.
            if (ResourceManager.getInstance().existsResource(EResourceType.PROJECT, projectSettingsFile))
                settingsProject = ResourceManager.getInstance().loadResource(EResourceAccess.READ_ONLY, EResourceType.PROJECT, projectSettingsFile);
            else
                settingsProject = new LumosResource(projectSettingsFile.Name, new ManagedTreeItem("Config"));

            // Base-class initialisation of project settings runs after settingsProject is
            // assigned, since getLumosResource(PROJECT) returns that field.
            initializeProjectSettings();
            if (context.ResetDirty)
                Dirty = false;
        }

        /// <summary>
        /// Fills gaps in the project set: for every supported type with no project configuration,
        /// the application configuration of that type supplies the parameterable via Clone and is
        /// added under a fresh GUID name. Relies on an application configuration existing for each
        /// supported type, which loadApplicationDefaultConfigurations ensures when the service
        /// starts.
        /// </summary>
        private void createDefaultProjectConfigurations() {
            lock (_projectDefaultConfigurations) {
                int createdConfigs = 0;
                foreach (Type type in SupportedDefaultConfigurations.Where(c => GetProjectDefaultConfiguration(c) == null)) {
                    IDefaultParameterable projectConfig = GetApplicationDefaultConfiguration(type).Parameterable.Clone();
                    _projectDefaultConfigurations.Add(new DefaultConfig(System.Guid.NewGuid().ToString(), ESettingsType.PROJECT, projectConfig));
                    createdConfigs++;
                }

                // Logs how many were created; e.g. a project holding six of the eight supported
                // types logs 2.
                log.Debug("Created {0} Project Default Configurations from Application Default Configuration", createdConfigs);
            }
        }

        /// <summary>
        ///     Called when a project is closed
        /// </summary>
        /// <param name="context">IOContext of the closing</param>
        void ILumosProjectManager.closeProject(LumosIOContext context) { settingsProject = null; }

        /// <summary>
        ///     Called when a project is saved
        /// </summary>
        /// <param name="context">IOContext of the save</param>
        void ILumosProjectManager.saveProject(LumosIOContext context) {
            // The project tree is written only if it exists and holds at least one child, so an
            // empty tree never produces a file.
            if (settingsProject != null
                && settingsProject.ManagedData != null
                && settingsProject.ManagedData.Children.Count > 0)
                ResourceManager.getInstance().saveResource(EResourceType.PROJECT, settingsProject);

            if (context.ResetDirty)
                Dirty = false;
        }

        /// <summary>
        ///     Returns the resource for application or project settings
        /// </summary>
        /// <param name="type">The ESettingsType of the resource</param>
        protected override LumosResource getLumosResource(ESettingsType type) {
            // PROJECT yields null while no project is loaded, because closeProject clears the
            // field; any other type also yields null.
            switch (type) {
                case ESettingsType.APPLICATION:
                    return settingsApplication;
                case ESettingsType.PROJECT:
                    return settingsProject;
                default:
                    return null;
            }
        }
        #endregion

        #region Implementation of IMessageProducer

        /// <summary>
        ///     Returns the unique identifier of the message producer
        /// </summary>
        public string ProducerID { get { return ((IManager)this).ManagerName; } }


        /// <summary>
        /// Each project default configuration is written as its own "ProjectDefaultConfiguration"
        /// node that the configuration fills itself.
        /// </summary>
        ManagedTreeItem IProjectResourceUser<IDefaultConfiguration>.SaveItem(IDefaultConfiguration item, LumosIOContext context) {
            ManagedTreeItem newItem = new ManagedTreeItem("ProjectDefaultConfiguration");
            item.saveToManagedTree(newItem, context);
            return newItem;
        }

        /// <summary>
        /// Loading is two-step: this only checks that ParameterableType is present as a Type or a
        /// string and creates an empty PROJECT configuration; the content is read later in
        /// FillItem. A missing type raises ItemLoadException.
        /// </summary>
        IDefaultConfiguration IProjectResourceUser<IDefaultConfiguration>.LoadItem(ManagedTreeItem item, LumosIOContext context) {
            if (!item.hasValue<Type>("ParameterableType") && !item.hasValue<string>("ParameterableType"))
                throw ItemLoadException.UnableToLoadIn("ParameterableType", "ProjectDefaultConfiguration", "SettingsManager");
            DefaultConfig newConfig = new DefaultConfig(ESettingsType.PROJECT);
            return newConfig;
        }

        bool IProjectResourceUser<IDefaultConfiguration>.FillItem(IDefaultConfiguration newConfig, ManagedTreeItem item, LumosIOContext context) {
            newConfig.loadFromManagedTree(item, context);
            return true;
        }

        void IProjectResourceUser<IDefaultConfiguration>.BeforeLoad() { }

        void IProjectResourceUser<IDefaultConfiguration>.AfterLoad() { }

        void IProjectResourceUser<IDefaultConfiguration>.BeforeFill() { }

        /// <summary>
        /// After a load completes, missing types are filled from the application configurations so
        /// the project holds every supported type.
        /// </summary>
        void IProjectResourceUser<IDefaultConfiguration>.AfterFill() {
            createDefaultProjectConfigurations();
        }

        /// <summary>
        /// A skipped load still creates the project configurations from the application ones, so a
        /// project without that file gets the full set.
        /// </summary>
        void IProjectResourceUser<IDefaultConfiguration>.Skip() {
            createDefaultProjectConfigurations();
        }
        #endregion

        #region DefaultConfigurations
        public IEnumerable<IDefaultConfiguration> ApplicationDefaultConfigurations {
            // Snapshots are returned, so callers can enumerate while configs are being added. This
            // application snapshot is taken under the dictionary lock.
            get { lock (_applicationDefaultConfigurations) { return _applicationDefaultConfigurations.Values.ToList().AsReadOnly(); } }
        }
        /// <summary>
        /// Unlike the application property, this snapshot is taken without a lock.
        /// </summary>
        public IEnumerable<IDefaultConfiguration> ProjectDefaultConfigurations {
            get { return _projectDefaultConfigurations.ToList().AsReadOnly(); }
        }
        /// <summary>
        /// Returns null for an unknown name; the lookup is by exact dictionary key.
        /// </summary>
        public IDefaultConfiguration GetApplicationDefaultConfiguration(string name) {
            lock (_applicationDefaultConfigurations) {
                if (_applicationDefaultConfigurations.ContainsKey(name))
                    return _applicationDefaultConfigurations[name];
                return null;
            }
        }
        /// <summary>
        /// Matches the exact runtime type of the parameterable, so a subclass of a supported type
        /// does not match; null if none.
        /// </summary>
        private IDefaultConfiguration GetApplicationDefaultConfiguration(Type type) {
            lock (_applicationDefaultConfigurations) {
                return _applicationDefaultConfigurations.Values.FirstOrDefault(c => c.Parameterable.GetType() == type);
            }
        }
        /// <summary>
        /// Names are compared with string.Equals, which is ordinal and case-sensitive; any
        /// exception while enumerating is logged and null is returned.
        /// </summary>
        public IDefaultConfiguration GetProjectDefaultConfiguration(string name) {
            try {
                return _projectDefaultConfigurations.FirstOrDefault(c => c.Name.Equals(name));
                
            } catch (Exception e) {
                log.Error(string.Empty, e);
            }
            return null;
        }
        /// <summary>
        /// Exact runtime-type match like the application variant, but without the exception
        /// handling of the name lookup.
        /// </summary>
        private IDefaultConfiguration GetProjectDefaultConfiguration(Type type) {
            IDefaultConfiguration cfg = _projectDefaultConfigurations.FirstOrDefault(c => c.Parameterable.GetType() == type);
            return cfg;
        }

        /// <summary>
        /// Cast throws InvalidCastException if a configuration does not implement
        /// IGUIDefaultConfiguration.
        /// </summary>
        public ReadOnlyCollection<IGUIDefaultConfiguration> GUIApplicationDefaultConfigurations {
            get { return ApplicationDefaultConfigurations.Cast<IGUIDefaultConfiguration>().ToList().AsReadOnly(); }
        }
        public ReadOnlyCollection<IGUIDefaultConfiguration> GUIProjectDefaultConfigurations {
            get { return ProjectDefaultConfigurations.Cast<IGUIDefaultConfiguration>().ToList().AsReadOnly(); }
        }

        /// <summary>
        /// Expects the name to exist in the project set; the lookup result is dereferenced without
        /// a null check.
        /// </summary>
        public IDefaultParameterable GetClonedProjectParameterable(string name) {
            IDefaultConfiguration config = GetProjectDefaultConfiguration(name);
            return config.Parameterable.Clone();
        }

        /// <summary>
        /// These eight types define which default configurations are created for both application
        /// and project; a new list is built on each access.
        /// </summary>
        public static IEnumerable<Type> SupportedDefaultConfigurations {
            get {
                List<Type> _supportedDefaultConfigurations = new List<Type> {
                    typeof(ExecutorConfiguration),
                    typeof(ExecutorPageConfiguration),
                    typeof(SceneListConfiguration),
                    typeof(SceneListGroupConfiguration),
                    typeof(TrackConfiguration),
                    typeof(TimecodeConfiguration),
                    typeof (TimecodePlayerViewConfiguration),
                    typeof(LiveViewConfiguration)
                };
                return _supportedDefaultConfigurations.AsReadOnly();
            }
        }

        /// <summary>
        /// Key snapshot taken under the dictionary lock, matching the values snapshot.
        /// </summary>
        public override IEnumerable<string> RegisteredDefaultConfigurations {
            get {
                lock (_applicationDefaultConfigurations) {
                    return _applicationDefaultConfigurations.Keys.ToList().AsReadOnly();
                }
            }
        }
        #endregion

        /// <summary>
        /// Reads application configurations from the tree, skipping nodes whose ParameterableType
        /// is not stored as a Type or is not supported. Dictionary.Add throws if two nodes share a
        /// name. Supported types still missing then get a fresh configuration under a GUID name,
        /// and an ADD message is raised for every configuration while the lock is held.
        /// </summary>
        private void loadApplicationDefaultConfigurations(ManagedTreeItem tree) {
            lock (_applicationDefaultConfigurations) {
                foreach (ManagedTreeItem item in tree.Children) {
                    if (!item.hasValue<Type>("ParameterableType") || !SupportedDefaultConfigurations.Contains(item.getValue<Type>("ParameterableType")))
                        continue;
                    IDefaultConfiguration defConfig = new DefaultConfig(ESettingsType.APPLICATION);
                    defConfig.loadFromManagedTree(item, null);
                    _applicationDefaultConfigurations.Add(defConfig.Name, defConfig);
                }

                // Supported types with no loaded configuration; e.g. a file holding only Executor
                // and Track configurations leaves the other six types here.
                List<System.Type> diffs = SupportedDefaultConfigurations.Except(_applicationDefaultConfigurations.Values.Select(c => c.Parameterable.GetType())).ToList();
                diffs.ForEach(c => {
                    IDefaultConfiguration applicationDefaultConfiguration = new DefaultConfig(System.Guid.NewGuid().ToString(), ESettingsType.APPLICATION, c);
                    _applicationDefaultConfigurations[applicationDefaultConfiguration.Name] = applicationDefaultConfiguration;
                });
                
                _applicationDefaultConfigurations.Values.ForEach(c => OnDefaultConfigurationAdded(c));
            }
        }

        /// <summary>
        /// Writes each configuration as an "ApplicationDefaultConfiguration" child; one that fails
        /// is logged and left out while the rest are still written.
        /// </summary>
        private void saveApplicationDefaultConfigurations(ManagedTreeItem tree) {
            lock (_applicationDefaultConfigurations) {
                foreach (IDefaultConfiguration config in _applicationDefaultConfigurations.Values) {
                    ManagedTreeItem newItem = new ManagedTreeItem("ApplicationDefaultConfiguration");
                    try {
                        config.saveToManagedTree(newItem, null);
                    } catch (System.Exception e) {
                        log.Error("Error when saving ApplicationDefaultConfiguration: {0}", e, config.Name);
                        newItem = null;
                    }
                    if (newItem != null)
                        tree.AddChild(newItem);
                }
            }
        }



        /// <summary>
        /// The field is a plain delegate rather than an event, so callers outside the class can
        /// also assign or invoke it; it is checked for null before being raised.
        /// </summary>
        private void OnDefaultConfigurationAdded(IDefaultConfiguration defaultConfiguration) {
            if (OnDefaultConfigurationChanged != null)
                OnDefaultConfigurationChanged(new DefaultConfigurationChangedMessage(defaultConfiguration.ID, defaultConfiguration.Name, defaultConfiguration.ConfigurationType,
                                                                                     AbstractChangedMessage.EChangeType.ADD));
        }

        private void OnDefaultConfigurationRemoved(IDefaultConfiguration defaultConfiguration) {
            if (OnDefaultConfigurationChanged != null)
                OnDefaultConfigurationChanged(new DefaultConfigurationChangedMessage(defaultConfiguration.ID, defaultConfiguration.Name, defaultConfiguration.ConfigurationType,
                                                                                     AbstractChangedMessage.EChangeType.REMOVE));
        }

        void IService.startService() {
            // When the file exists it is loaded; otherwise _appDefConf keeps its previous value
            // and the ensure step below replaces it if null.
            bool _appDefConfFileExist = ResourceManager.getInstance().existsResource(EResourceType.CONFIG, _appDefConfFile);
            if (_appDefConfFileExist)
                _appDefConf = ResourceManager.getInstance().loadResource(EResourceAccess.READ_ONLY, EResourceType.CONFIG, _appDefConfFile);

            // The existence flag doubles as the log switch, so a missing file creates an empty
            // tree silently, while a file that loaded with no data logs a warning.
            EnsureApplicationDefaultConfigurationNotNull(_appDefConfFileExist);

            loadApplicationDefaultConfigurations(_appDefConf.ManagedData);
            // The children are cleared after loading, so the tree holds only what stopService
            // writes back and saving never duplicates entries.
            _appDefConf.ManagedData.RemoveAllChildren();

            // The base service starts only after the default configurations are available.
            base.startService();
        }

        void IService.stopService() {
            // The base service stops first; the tree is then cleared and rebuilt from the
            // dictionary before being saved, so the file mirrors the current set.
            base.stopService();
            EnsureApplicationDefaultConfigurationNotNull();
            _appDefConf.ManagedData.RemoveAllChildren();
            saveApplicationDefaultConfigurations(_appDefConf.ManagedData);
            ResourceManager.getInstance().saveResource(EResourceType.CONFIG, _appDefConf);
        }

        /// <summary>
        /// Replaces a missing resource or tree with an empty one rooted at
        /// "ApplicationDefaultConfigurations" under the same file name.
        /// </summary>
        private void EnsureApplicationDefaultConfigurationNotNull(bool writeLog = true) {
            if (_appDefConf == null || _appDefConf.ManagedData == null) {
                if (writeLog)
                    log.Warn("ApplicationDefaultConfigurations variable is null, for whatever reason.");

                _appDefConf = new LumosResource(_appDefConfFile.Name, new ManagedTreeItem("ApplicationDefaultConfigurations"));
            }
        }

        private static readonly LumosResourceMetadata _appDefConfFile = new LumosResourceMetadata("ApplicationDefaultConfiguration.xml", ELumosResourceType.MANAGED_XML);

        /// <summary>
        /// Service-level dependencies, separate from the manager dependencies; a new list is built
        /// on every access.
        /// </summary>
        ReadOnlyCollection<Type> IService.ServiceDependencies {
            get {
                List<Type> dependencies = new List<Type>
                                          {
                                              typeof (FannedValueManager),
                                              typeof (ConverterManager)
                                          };
                return dependencies.AsReadOnly();
            }
        }

        /// <summary>
        /// The base handling runs first, then the change is republished as a SettingChangedMessage
        /// carrying type, name, new value and whether the setting is registered.
        /// </summary>
        protected override void OnSettingChanged(SettingChangedEventArgs args) {
            base.OnSettingChanged(args);
            if (OnSettingChangedMsg != null)
                OnSettingChangedMsg(new SettingChangedMessage(args.Type, args.PropertyName, args.NewValue,  args.IsRegistered));
        }

    }
}
