/*
 * A single process-wide manager that owns the project's scene lists and scene list groups. They
 * are held in two project resources, which initialize registers with the project manager. Creation
 * picks the lowest free number and a new name, then adds the item under a lock on its resource.
 * The resources' ItemAdded and ItemRemoved events, filtered to the current project, then raise the
 * messaging events and the .NET events. Lookups by ID or number resolve against a project ID,
 * defaulting to the current project. Both resource fields stay null until initialize has run, so
 * every member that reads them depends on that call.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Linq;
using org.symefen.lumos.Kernel.Exceptions;
using org.symefen.lumos.Kernel.Messaging;
using org.symefen.lumos.Kernel.Messaging.Message;
using org.symefen.lumos.Kernel.Messaging.Producer;
using org.symefen.lumos.Kernel.Misc;
using org.symefen.lumos.Kernel.Naming;
using org.symefen.lumos.Kernel.Resource;
using org.symefen.lumos.Kernel.Run;
using org.symefen.lumos.Kernel.SceneList;
using org.symefen.lumos.Kernel.SceneList.Factory;
using LumosLIB.Tools;
using org.symefen.lumos.Kernel.Devices;
using org.symefen.lumos.Kernel.Input.v2;
using org.symefen.lumos.Kernel.Scene;
using org.symefen.lumos.Kernel.Scene.Entry;

namespace org.symefen.lumos.Kernel.Project
{
    public sealed class SceneListManager : AbstractManagerAndService, ISceneListManager, IGUISceneListManager,
        ILumosProjectManager, ILumosManager, IManager, IMessageProducer, IProjectResourceUser<ISceneList>,
        IProjectResourceUser<ISceneListGroup>
    {
        #region MyRegion

        private const string LISTENER_METADATA_SCENELISTS_ROOT_ID = "{97B78FB7-F87F-4bf0-9000-CA6F69CF62F7}";

        #endregion

        #region SceneList

        /// <summary>
        /// Created eagerly when the type is first used. With the private constructor below, this is
        /// the only instance, and getInstance hands it out.
        /// </summary>
        private static readonly SceneListManager instance = new SceneListManager();
        /// <summary>
        /// Assigned in initialize. It is also the lock object for adding and removing scene lists,
        /// so every mutation of the list set goes through that lock.
        /// </summary>
        private IProjectResource<ISceneList> sceneLists;
        /// <summary>
        /// Assigned in initialize alongside sceneLists, and locked by addSceneListGroup and
        /// removeSceneListGroup in the same way.
        /// </summary>
        private IProjectResource<ISceneListGroup> sceneListGroups;

        private SceneListManager()
        {
        }

        /// <summary>
        /// Explicit interface member that only forwards the base class flag.
        /// </summary>
        bool IManager.IsInitialized => base.IsInitialized;

        /// <summary>
        /// Identifier under which initialize registers this producer with the MessageManager.
        /// </summary>
        string IMessageProducer.ProducerID => "SceneListManager";

        #region Messaging

        /// <summary>
        /// Raised by OnSceneListAdded and OnSceneListRemoved with a ScenelistChangedMessage
        /// carrying the list ID and the change type.
        /// </summary>
        public event LumosMessageEvent SceneListChanged;
        public event LumosMessageEvent SceneListGroupChanged;

        #endregion

        #region Presets

        /// <summary>
        /// Exposes the resource itself as a sequence, so it is null before initialize.
        /// </summary>
        public IEnumerable<ISceneList> SceneLists => sceneLists;

        /// <summary>
        /// Builds a fresh read-only snapshot on every access. Cast throws InvalidCastException if
        /// an element does not implement IGUISceneList.
        /// </summary>
        public ReadOnlyCollection<IGUISceneList> GUISceneLists => SceneLists.Cast<IGUISceneList>().ToList().AsReadOnly();

        #endregion
        
        public static ISceneListManager getInstance()
        {
            return instance;
        }

        /// <summary>
        /// SceneListAdded and SceneListRemoved are raised after the messaging event.
        /// SceneListStateChanged is raised from SceneList_PropertyChanged.
        /// </summary>
        public event EventHandler<SceneListEventArgs> SceneListAdded;
        public event EventHandler<SceneListEventArgs> SceneListRemoved;
        public event EventHandler<SceneListEventArgs> SceneListStateChanged;

        public ISceneList createNewSceneList()
        {
            return createNewSceneList(null);
        }

        /// <summary>
        /// A null config is passed straight to the factory. The list is returned even when
        /// addSceneList reports it was already present; in that case created stays false and no log
        /// line is written.
        /// </summary>
        public ISceneList createNewSceneList(ISceneListConfiguration config)
        {
            var w = Stopwatch.StartNew();
            uint number = 1;
            var created = false;
            var name = "";
            try
            {
                var list = SceneListFactory.CreateSceneList(config);


                // Numbers start at 1 and the loop stops at the first one not in use. With used
                // numbers {1, 2, 4}, number ends at 3; with {1, 2, 3} it ends at 4.
                var existing = UsedSceneListNumbers();
                for (; existing.Contains(number); number++);
                
                list.Number = number;

                // The result is stored in name as well, so the finally block can log it.
                list.Name = name = SceneLists.Select(c => c.Name).NextName("New Cuelist");

                created = addSceneList(list);

                return list;
            }
            finally
            {
                w.Stop();
                // The stopwatch covers the factory call, the numbering, the naming and the add. It
                // logs only after a successful add, and nothing is logged when an exception
                // escapes.
                if (created) log.Debug("Created new Scenelist {0} in {1} us", name, LumosTools.ElapsedMicroSeconds(w));
            }
        }

        /// <summary>
        /// Pass the IDs of lists whose numbers should not count. With no arguments, every list's
        /// number is returned.
        /// </summary>
        public HashSet<uint> UsedSceneListNumbers(params string[] excludedLists)
        {
            return GetSceneListsExcluded(excludedLists).Select(c => c.Number).ToHashSet();
        }
        
        /// <summary>
        /// A single excluded ID is compared directly, and several are matched with Contains. ToList
        /// makes a snapshot so callers do not enumerate the live resource.
        /// </summary>
        private IEnumerable<ISceneList> GetSceneListsExcluded(params string[] excludedLists)
        {
            IEnumerable<ISceneList> e = sceneLists.Items;
            if (!(excludedLists == null || excludedLists.Length == 0))
            {
                if (excludedLists.Length == 1) e = e.Where(c => !c.ID.Equals(excludedLists[0]));
                else e = e.Where(c => !excludedLists.Contains(c.ID));
            }

            return e.ToList();
        }

        /// <summary>
        /// The Contains check makes duplicate adds return false. The handler is detached before it
        /// is attached, so it is attached exactly once even if this list was wired before.
        /// </summary>
        private bool addSceneList(ISceneList list)
        {
            lock (sceneLists)
            {
                if (sceneLists.Contains(list) == false)
                {
                    sceneLists.Add(list);

                    list.PropertyChanged -= SceneList_PropertyChanged;
                    list.PropertyChanged += SceneList_PropertyChanged;

                    return true;
                }

                return false;
            }
        }

        /// <summary>
        /// Only a change of the "State" property is forwarded. The event argument is built with an
        /// as cast, so it carries null if the sender is not an ISceneList.
        /// </summary>
        private void SceneList_PropertyChanged(object sender, PropertyChangedEventArgs args)
        {
            if (args.PropertyName.Equals("State"))
                SceneListStateChanged?.Invoke(sender, new SceneListEventArgs(sender as ISceneList));
        }

        /// <summary>
        /// Reached through the ItemAdded hook only for items of the current project. registerList
        /// runs before any listener hears of the new list, then the message is sent, then the .NET
        /// event is raised with the singleton as sender.
        /// </summary>
        private void OnSceneListAdded(ISceneList list)
        {
            list.registerList();

            if (SceneListChanged != null)
                SceneListChanged(
                    new ScenelistChangedMessage(list.ID, ScenelistChangedMessage.EChangeType.METADATATREE_INSERTED));

            if (SceneListAdded != null) SceneListAdded(getInstance(), new SceneListEventArgs(list));
        }

        /// <summary>
        /// A null result from the resource counts as not removed. Only on success is the state
        /// handler detached and the list taken out of every group that holds it. This happens while
        /// the sceneLists lock is held.
        /// </summary>
        public bool removeSceneList(ISceneList list)
        {
            lock (sceneLists)
            {
                var ret = sceneLists.Remove(list) ?? false;
                if (ret)
                {
                    // Detaching with a new delegate works because delegates compare equal by
                    // target and method.
                    list.PropertyChanged -= new PropertyChangedEvent(SceneList_PropertyChanged);

                    log.Debug("Removing SceneList: {0}",list.Name);

                    foreach (var g in SceneListGroups)
                        if (g.removeSceneList(list))
                            log.Debug("Removed SceneList {0} from SceneListGroup {1} due to deletion of SceneList",
                                list.Name, g.Name);

                    log.Debug("Removed SceneList: {0}", list.Name);
                }
                return ret;
            }
        }

        /// <summary>
        /// Reached through the ItemRemoved hook only for items of the current project, and mirrors
        /// OnSceneListAdded without any unregister step.
        /// </summary>
        private void OnSceneListRemoved(ISceneList list)
        {
            if (SceneListChanged != null)
                SceneListChanged(new ScenelistChangedMessage(list.ID,
                    ScenelistChangedMessage.EChangeType.METADATATREE_REMOVED));

            if (SceneListRemoved != null)
                SceneListRemoved(getInstance(), new SceneListEventArgs(list));
        }

        /// <summary>
        /// Resolves against the project that is current at call time.
        /// </summary>
        public ISceneList GetSceneListByID(string sceneListID)
        {
            return GetSceneListByID(sceneListID, ProjectManager.getInstance().CurrentProjectID);
        }

        public ISceneList GetSceneListByID(string sceneListID, LumosIOContext context)
        {
            if (context == null) throw new ArgumentNullException("context");
            return GetSceneListByID(sceneListID, context.ProjectID);
        }

        /// <summary>
        /// Searches only the given project's items and returns null when no ID matches. A null ID
        /// or project ID throws instead.
        /// </summary>
        private ISceneList GetSceneListByID(string sceneListID, string projectID)
        {
            if (sceneListID == null) throw new ArgumentNullException("sceneListID");
            if (projectID == null) throw new ArgumentNullException("projectID");
            return sceneLists.getItems(projectID).FirstOrDefault(c => Equals(sceneListID, c.ID));
        }

        public ISceneList GetSceneListByNumber(uint sceneListNumber)
        {
            return GetSceneListByNumber(sceneListNumber, ProjectManager.getInstance().CurrentProjectID);
        }

        public ISceneList GetSceneListByNumber(uint sceneListNumber, LumosIOContext context)
        {
            if (context == null) throw new ArgumentNullException("context");
            return GetSceneListByNumber(sceneListNumber, context.ProjectID);
        }

        /// <summary>
        /// Unlike the ID lookup, no argument besides the project ID can be null. It returns null
        /// when no list in that project has the number.
        /// </summary>
        private ISceneList GetSceneListByNumber(uint sceneListNumber, string projectID)
        {
            if (projectID == null) throw new ArgumentNullException("projectID");
            // object.Equals boxes both uint values and compares them by value.
            return sceneLists.getItems(projectID).FirstOrDefault(c => Equals(sceneListNumber, c.Number));
        }

        #endregion

        #region SceneListGroup

        public IEnumerable<ISceneListGroup> SceneListGroups => sceneListGroups;

        public ReadOnlyCollection<IGUISceneListGroup> GUISceneListGroups => SceneListGroups.Cast<IGUISceneListGroup>().ToList().AsReadOnly();

        /// <summary>
        /// Follows the same numbering and naming steps as createNewSceneList, but builds the group
        /// directly with a fresh GUID string as its ID. No property handler is attached.
        /// </summary>
        public ISceneListGroup createNewSceneListGroup()
        {
            var w = Stopwatch.StartNew();
            uint number = 1;
            var created = false;
            var name = "";
            try
            {
                var group = new SceneListGroup(Guid.NewGuid().ToString(), null);

                var existing = UsedSceneListGroupNumbers();
                for (; existing.Contains(number); number++);

                group.Number = number;
                group.Name = name = SceneListGroups.Select(c => c.Name).NextName("New Cuelist Group");

                created = addSceneListGroup(group);
                
                return group;
            }
            finally
            {
                w.Stop();
                if (created) log.Debug("Created new ScenelistGroup {0} in {1} us", name, LumosTools.ElapsedMicroSeconds(w));
            }
        }

        /// <summary>
        /// Same exclusion rules as UsedSceneListNumbers, applied to groups.
        /// </summary>
        public HashSet<uint> UsedSceneListGroupNumbers(params string[] excludedListGroups)
        {
            return GetSceneListGroupsExcluded(excludedListGroups).Select(c => c.Number).ToHashSet();
        }

        private IEnumerable<ISceneListGroup> GetSceneListGroupsExcluded(params string[] excludedListGroups)
        {
            IEnumerable<ISceneListGroup> e = sceneListGroups.Items;
            if (!(excludedListGroups == null || excludedListGroups.Length == 0))
            {
                if (excludedListGroups.Length == 1) e = e.Where(c => !c.ID.Equals(excludedListGroups[0]));
                else e = e.Where(c => !excludedListGroups.Contains(c.ID));
            }

            return e.ToList();
        }

        /// <summary>
        /// Guards against duplicates under the resource lock, like addSceneList, but attaches no
        /// handlers.
        /// </summary>
        private bool addSceneListGroup(ISceneListGroup group)
        {
            lock (sceneListGroups)
            {
                if (sceneListGroups.Contains(group) == false)
                {
                    sceneListGroups.Add(group);
                    return true;
                }
                return false;
            }
        }

        private void OnSceneListGroupAdded(ISceneListGroup group)
        {
            if (SceneListGroupChanged != null)
                SceneListGroupChanged(new ScenelistGroupChangedMessage(group.ID,
                    ScenelistGroupChangedMessage.EChangeType.METADATATREE_INSERTED));

            if (SceneListGroupAdded != null)
                SceneListGroupAdded(getInstance(), new SceneListGroupEventArgs(group));
        }

        /// <summary>
        /// Only takes the group out of the resource; the lists it contains are left untouched. A
        /// null result from the resource counts as false.
        /// </summary>
        public bool removeSceneListGroup(ISceneListGroup group)
        {
            lock (sceneListGroups)
            {
                var ret = sceneListGroups.Remove(group) ?? false;
                return ret;
            }
        }

        private void OnSceneListGroupRemoved(ISceneListGroup group)
        {
            if (SceneListGroupChanged != null)
                SceneListGroupChanged(new ScenelistGroupChangedMessage(group.ID,
                    ScenelistGroupChangedMessage.EChangeType.METADATATREE_REMOVED));

            if (SceneListGroupRemoved != null)
                SceneListGroupRemoved(getInstance(), new SceneListGroupEventArgs(group));
        }

        public event EventHandler<SceneListGroupEventArgs> SceneListGroupAdded;
        public event EventHandler<SceneListGroupEventArgs> SceneListGroupRemoved;
        
        public ISceneListGroup GetSceneListGroupByID(string sceneListGroupID)
        {
            return GetSceneListGroupByID(sceneListGroupID, ProjectManager.getInstance().CurrentProjectID);
        }

        public ISceneListGroup GetSceneListGroupByID(string sceneListGroupID, LumosIOContext context)
        {
            if (context == null) throw new ArgumentNullException("context");
            return GetSceneListGroupByID(sceneListGroupID, context.ProjectID);
        }

        private ISceneListGroup GetSceneListGroupByID(string sceneListGroupID, string projectID)
        {
            if (sceneListGroupID == null) throw new ArgumentNullException("sceneListGroupID");
            if (projectID == null) throw new ArgumentNullException("projectID");
            return sceneListGroups.getItems(projectID).FirstOrDefault(c => Equals(sceneListGroupID, c.ID));
        }

        public ISceneListGroup GetSceneListGroupByNumber(uint sceneListGroupNumber)
        {
            return GetSceneListGroupByNumber(sceneListGroupNumber, ProjectManager.getInstance().CurrentProjectID);
        }

        public ISceneListGroup GetSceneListGroupByNumber(uint sceneListGroupNumber, LumosIOContext context)
        {
            if (context == null) throw new ArgumentNullException("context");
            return GetSceneListGroupByNumber(sceneListGroupNumber, context.ProjectID);
        }

        private ISceneListGroup GetSceneListGroupByNumber(uint sceneListGroupNumber, string projectID)
        {
            if (projectID == null) throw new ArgumentNullException("projectID");
            return sceneListGroups.getItems(projectID).FirstOrDefault(c => Equals(sceneListGroupNumber, c.Number));
        }

        #endregion

        #region Managing

        /// <summary>
        /// Builds a new list on each access naming the managers this one depends on.
        /// </summary>
        ReadOnlyCollection<Type> IManager.ManagerDependencies
        {
            get
            {
                List<Type> retList = new List<Type>();

                retList.Add(typeof(DeviceManager));
                retList.Add(typeof(PresetManager));
                retList.Add(typeof(CacheManager));
                retList.Add(typeof(MessageManager));
                retList.Add(typeof(NamingManager));
                retList.Add(typeof(ResourceManager));
                retList.Add(typeof (ProjectManager));
                retList.Add(typeof(InputManager));
                return retList.AsReadOnly();
            }
        }

        /// <summary>
        /// Order matters. The naming mappings and producer registration come first. Then the
        /// resources are created, then their events are hooked, and initializeManager runs last,
        /// once the fields are assigned.
        /// </summary>
        void IManager.initialize()
        {
            NamingManager.getInstance().registerMapping("SceneListManager", lookupScenelistManager);
            NamingManager.getInstance().registerMapping("SceneList", lookupScenelist);
            NamingManager.getInstance().registerMapping("SceneListGroup", lookupScenelistGroup);

            MessageManager.getInstance().registerMessageProducer(this);

            // Passes this as the resource user, so the SaveItem, LoadItem and FillItem
            // implementations below serve both resources.
            sceneLists = ProjectManager.getInstance().registerProjectResource<ISceneList>("SceneLists.xml", "SceneLists", this,
                "Cue Lists");
            sceneListGroups = ProjectManager.getInstance().registerProjectResource<ISceneListGroup>("SceneListGroups.xml",
                "SceneListGroups", this, "Cue List Groups");

            // The CurrentProject flag keeps items added to other projects from raising messages or
            // events.
            sceneLists.ItemAdded += (o, args) =>
            {
                if (args.CurrentProject)
                    OnSceneListAdded(args.Item);
            };
            sceneLists.ItemRemoved += (o, args) =>
            {
                if (args.CurrentProject)
                    OnSceneListRemoved(args.Item);
            };

            sceneListGroups.ItemAdded += (o, args) =>
            {
                if (args.CurrentProject)
                    OnSceneListGroupAdded(args.Item);
            };
            sceneListGroups.ItemRemoved += (o, args) =>
            {
                if (args.CurrentProject)
                    OnSceneListGroupRemoved(args.Item);
            };

            initializeManager();
        }

        /// <summary>
        /// All lists are stopped immediately before the manager shuts down and deregisters. A
        /// NotRegisteredException is swallowed so the naming mappings are still removed.
        /// </summary>
        void IManager.shutdown()
        {
            StopAllCuelists(true);
            shutdownManager();

            try
            {
                MessageManager.getInstance().deregisterMessageProducer(this);
            }
            catch (NotRegisteredException)
            {
                // do nothing
            }

            NamingManager.getInstance().deregisterMapping("SceneListManager");
            NamingManager.getInstance().deregisterMapping("SceneList");
            NamingManager.getInstance().deregisterMapping("SceneListGroup");
        }

        /// <summary>
        /// Tells the project manager to handle this manager after containers.
        /// </summary>
        ELoadTime ILumosProjectManager.LoadTime => ELoadTime.AFTER_CONTAINERS;

        /// <summary>
        /// Always reports clean.
        /// </summary>
        bool ILumosProjectManager.Dirty => false;

        void ILumosProjectManager.closeProject(LumosIOContext context)
        {
            
        }

        void ILumosProjectManager.loadProject(LumosIOContext context, ELoadTime time)
        {
            
        }

        /// <summary>
        /// Walks normal scenes, then their normal entries, then each entry's value filters. It
        /// collects every project reference found and registers each one with the save context.
        /// </summary>
        void ILumosProjectManager.saveProject(LumosIOContext context)
        {
            var l = SceneLists.SelectMany(c => c.Scenes.Where(s => s.Type == ESceneType.NORMAL))
                .SelectMany(c => c.SceneEntrys.Where(e => e.Type == ESceneEntryType.NORMAL))
                .SelectMany(c => c.PropertyValue.ValueFilter)
                .SelectMany(c => c.ProjectReferences.NullToEmpty()).ToList();
            l.ForEach(context.AddResourceReference);
        }
        
        /// <summary>
        /// A null argument calls the parameterless stop(), and a value calls stop(immediate).
        /// ToList snapshots the lists before any of them is stopped.
        /// </summary>
        public void StopAllCuelists(bool? immediate)
        {
            if (immediate.HasValue)
                SceneLists.ToList().ForEach(c => c.stop(immediate.Value), true);
            else
                SceneLists.ToList().ForEach(c => c.stop(), true);
        }
        
        /// <summary>
        /// Returns the manager whatever path is given.
        /// </summary>
        private object lookupScenelistManager(string[] parts, int pointer)
        {
            return this;
        }

        /// <summary>
        /// pointer is the index of the next unconsumed part. When it equals parts.Length, the whole
        /// GUI list collection is returned. Otherwise parts[pointer] is taken as a list ID in the
        /// current project, and the rest of the path goes to that list starting at pointer + 1. For
        /// example, with two parts and pointer 1, parts[1] is the ID and the list receives pointer
        /// 2. An unknown ID gives null.
        /// </summary>
        private object lookupScenelist(string[] parts, int pointer)
        {
            if (parts.Length == pointer) return GUISceneLists;

            var scenelist = GetSceneListByID(parts[pointer]);
            if (scenelist != null) return scenelist.lookupSceneList(parts, pointer + 1);

            return null;
        }

        /// <summary>
        /// Same path handling as lookupScenelist, resolving groups instead of lists.
        /// </summary>
        private object lookupScenelistGroup(string[] parts, int pointer)
        {
            if (parts.Length == pointer) return GUISceneListGroups;

            var scenelistGroup = GetSceneListGroupByID(parts[pointer]);
            if (scenelistGroup != null) return scenelistGroup.lookupSceneListGroup(parts, pointer + 1);

            return null;
        }

        #endregion

        #region Misc
        
        /// <summary>
        /// True when no list outside the excluded IDs carries the number. Excluding a list's own ID
        /// lets it keep its current number. For example, with lists A=1 and B=2, passing 1 and A's
        /// ID gives true, while passing 2 and A's ID gives false.
        /// </summary>
        public bool IsScenelistNumberUnique(uint number, params string[] excludedScenelists)
        {
            return GetSceneListsExcluded(excludedScenelists).All(c => c.Number != number);
        }

        #endregion

        #region Saving And Loading

        #region Scenelist

        /// <summary>
        /// Wraps each list in a "SceneList" tree element and lets the list write its own content
        /// into it.
        /// </summary>
        ManagedTreeItem IProjectResourceUser<ISceneList>.SaveItem(ISceneList item, LumosIOContext context)
        {
            var ret = new ManagedTreeItem("SceneList");
            item.saveToManagedTree(ret, context);
            return ret;
        }

        /// <summary>
        /// Only the ID is read here, to build an empty list. The list's content is read by
        /// loadFromManagedTree in FillItem.
        /// </summary>
        ISceneList IProjectResourceUser<ISceneList>.LoadItem(ManagedTreeItem item, LumosIOContext context)
        {
            // A saved item without a string ID cannot be loaded and throws ItemLoadException.
            if (!item.hasValue<string>("ID")) throw ItemLoadException.UnableToLoadIn("ID", "SceneList", "SceneListManager");

            var ret = SceneListFactory.CreateSceneList(item.getValue<string>("ID"), null);
            return ret;
        }

        /// <summary>
        /// Always reports success; any failure surfaces as an exception from loadFromManagedTree.
        /// </summary>
        bool IProjectResourceUser<ISceneList>.FillItem(ISceneList newList, ManagedTreeItem item,
            LumosIOContext context)
        {
            newList.loadFromManagedTree(item, context);
            return true;
        }

        /// <summary>
        /// The load lifecycle hooks need no work for scene lists.
        /// </summary>
        void IProjectResourceUser<ISceneList>.BeforeLoad()
        {
        }

        void IProjectResourceUser<ISceneList>.AfterLoad()
        {
        }

        void IProjectResourceUser<ISceneList>.BeforeFill()
        {
        }

        void IProjectResourceUser<ISceneList>.AfterFill()
        {
        }

        void IProjectResourceUser<ISceneList>.Skip()
        {
        }

        #endregion

        #region SceneListGroup

        /// <summary>
        /// Wraps each group in a "SceneListGroup" tree element and lets the group write its own
        /// content into it.
        /// </summary>
        ManagedTreeItem IProjectResourceUser<ISceneListGroup>.SaveItem(ISceneListGroup item, LumosIOContext context)
        {
            var ret = new ManagedTreeItem("SceneListGroup");
            item.saveToManagedTree(ret, context);
            return ret;
        }

        /// <summary>
        /// Builds an empty group from the saved ID. A missing ID throws, as for scene lists.
        /// </summary>
        ISceneListGroup IProjectResourceUser<ISceneListGroup>.LoadItem(ManagedTreeItem item, LumosIOContext context)
        {
            if (!item.hasValue<string>("ID"))
                throw ItemLoadException.UnableToLoadIn("ID", "SceneListGroup", "SceneListManager");

            var ret = new SceneListGroup(item.getValue<string>("ID"), null);
            return ret;
        }

        /// <summary>
        /// Times the fill and logs only fills that take more than 15 ms. The finally block runs the
        /// check whether loading succeeds or throws.
        /// </summary>
        bool IProjectResourceUser<ISceneListGroup>.FillItem(ISceneListGroup newList, ManagedTreeItem item,
            LumosIOContext context)
        {
            var w = Stopwatch.StartNew();
            try
            {
                newList.loadFromManagedTree(item, context);
                return true;
            }
            finally
            {
                w.Stop();
                if (w.ElapsedMilliseconds > 15) log.Debug("Filled saved Scenelist {0} in {1}ms", newList.Name, w.ElapsedMilliseconds);
            }
        }
        
        /// <summary>
        /// The load lifecycle hooks need no work for groups.
        /// </summary>
        void IProjectResourceUser<ISceneListGroup>.BeforeLoad()
        {
        }

        void IProjectResourceUser<ISceneListGroup>.AfterLoad()
        {
        }

        void IProjectResourceUser<ISceneListGroup>.BeforeFill()
        {
        }

        void IProjectResourceUser<ISceneListGroup>.AfterFill()
        {
        }

        void IProjectResourceUser<ISceneListGroup>.Skip()
        {
        }

        #endregion

        #endregion
    }
}
