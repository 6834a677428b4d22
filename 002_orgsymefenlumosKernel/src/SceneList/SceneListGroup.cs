/*
 * Groups scene lists so that starting or stopping one member can stop or start the others,
 * according to the configured start and stop behaviour and an optional master list for each
 * direction. Members sit in a change-notifying list, and every access locks on that list. Adding a
 * member subscribes the group to the list's PropertyChanged, and a State change to RUNNING or
 * STOPPED starts the group reaction; removing a member unsubscribes it. Reactions are serialized
 * with executionLock, executionFlag and Monitor, so only one start or stop reaction runs at a
 * time. Intelligent selection can instead follow the scene list manager and recompute membership
 * from number range, name text or device property types. Name, number, master lists and
 * configuration are exposed as parameters for editing and for saving to and loading from the
 * managed tree.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using org.symefen.lumos.Kernel.Naming;
using org.symefen.lumos.Kernel.Resource;
using LumosLIB.Kernel;
using LumosLIB.Kernel.Log;
using LumosLIB.Tools;
using LumosLIB.Tools.I18n;
using LumosLIB.Tools.Saving;
using org.symefen.lumos.Kernel.Project;
using org.symefen.lumos.Kernel.DeviceProperties;
using org.symefen.lumos.Kernel.Scene.Entry;
using org.symefen.lumos.Kernel.Messaging.Message;
using LumosLIB.Tools.Collections;
using System.Threading.Tasks;
using org.symefen.lumos.Kernel.Settings;
using System.Threading;

namespace org.symefen.lumos.Kernel.SceneList
{
    /// <summary>
    /// A group can be a member-holding container and a remote object at once; subclasses extend its
    /// parameter set through the ParametersInternal, getParameterInternal, testParameterInternal
    /// and setParameterInternal hooks.
    /// </summary>
    public class SceneListGroup : LumosRemoteObject, ISceneListGroup
    {
        private static readonly ILumosLog log = LumosLogger.getInstance(typeof(SceneListGroup));

        public event PropertyChangedEvent PropertyChanged;
        public event EventHandler Disposed;

        /// <summary>
        /// The manager singleton is fetched again on every access and cast directly, so the
        /// registered instance must be a SceneListManager or the cast throws.
        /// </summary>
        private SceneListManager sm { get { return (SceneListManager)SceneListManager.getInstance(); } }


        /// <summary>
        /// When no configuration is passed, a cloned "CuelistGroup" project parameterable is used.
        /// The `as` cast yields null if that clone is not a SceneListGroupConfiguration, and the
        /// subscription below then fails, so settings must supply that type.
        /// </summary>
        public SceneListGroup(string id, SceneListGroupConfiguration config = null)
        {
            this.id = id;
            // The lambda reduces each changed entry to its scene list ID for the change
            // notification; any add or remove then runs OnSceneListsChanged and marks the group
            // dirty.
            _sceneLists = new ChangeEventList<ISceneList>("SceneLists", OnSceneListsChanged,
                (ListChangedItem<ISceneList> c) => c.Item.ID);
            _config = config ?? SettingsManager.getInstance().
                GetClonedProjectParameterable("CuelistGroup") as SceneListGroupConfiguration;
            // Configuration edits are forwarded through OnPropertyChanged, so changing a behaviour
            // also marks the group dirty and notifies listeners.
            _config.PropertyChanged += _config_PropertyChanged;
        }

        private void _config_PropertyChanged(object sender, PropertyChangedEventArgs args)
        {
            OnPropertyChanged(args);
        }
        #region Membervariables
        public event EventHandler<SceneListGroupActionEventArgs> SceneListsStarted;
        public event EventHandler<SceneListGroupActionEventArgs> SceneListsStopped;
        private string name;
        private uint number;
        private readonly string id;
        /// <summary>
        /// IDs of the master lists; null or empty means any member may start the group reaction in
        /// that direction.
        /// </summary>
        private string _masterStartSceneListId;
        private string _masterStopSceneListId;
        private readonly SceneListGroupConfiguration _config;
        /// <summary>
        /// executionFlag is true while a start or stop reaction runs; it is only read or written
        /// under executionLock, and waiters sleep on the same lock with Monitor.Wait.
        /// </summary>
        private readonly object executionLock = new object();
        private bool executionFlag = false;

        private void OnSceneListsChanged(ChangeEventList<ISceneList> source, CollectionPropertyChangedEventArgs args)
        {
            OnPropertyChanged(args);
        }

        /// <summary>
        /// Every change, whether to name, number, config, parameters or membership, sets Dirty
        /// before listeners hear of it, so a save is needed after any of them.
        /// </summary>
        protected virtual void OnPropertyChanged(PropertyChangedEventArgs args)
        {
            Dirty = true;
            if (PropertyChanged != null)
                PropertyChanged(this, args);
        }
        #endregion

        #region Accessors
        public string ID
        {
            get
            {
                return id;
            }
        }

        public virtual string Name
        {
            get
            {
                return name;
            }
            set
            {
                name = value;
                OnPropertyChanged(new PropertyChangedEventArgs("Name", value));
            }
        }

        public uint Number
        {
            get
            {
                return number;
            }
            set
            {
                number = value;
                OnPropertyChanged(new PropertyChangedEventArgs("Number", value));
            }
        }

        /// <summary>
        /// Both behaviours are read live from the configuration, so a config change applies to the
        /// next reaction without any resubscription.
        /// </summary>
        public ESceneListStartBehaviour StartBehaviour => _config.StartBehaviour;
        public ESceneListStopBehaviour StopBehaviour => _config.StopBehaviour;
        #endregion

        #region IntelligentSelektion

        private SceneListGroupParameter.ScenelistGroupIntelligentSettings _intelligentSettings = new SceneListGroupParameter.ScenelistGroupIntelligentSettings();
        /// <summary>
        /// The setter swaps the whole settings object and rewires subscriptions; changing fields on
        /// the returned instance does not recompute membership.
        /// </summary>
        public SceneListGroupParameter.ScenelistGroupIntelligentSettings IntelligentSellection
        {
            get
            {
                return _intelligentSettings;
            }
            set
            {
                // Null is ignored, and assigning the current settings again does nothing, so no
                // handler is attached twice.
                if (value == null)
                    return;
                if (_intelligentSettings == value)
                    return;
                // The old subscriptions are removed before replacing the settings; otherwise
                // switching from one selection type to another would leave duplicate handlers on
                // the manager and its lists.
                if (_intelligentSettings.Type != ESceneListIntelligent.NO)
                {
                    sm.SceneListAdded -= SM_SceneListAdded;
                    sm.SceneListRemoved -= SM_SceneListRemoved;
                    sm.SceneLists.ForEach(scene => scene.PropertyChanged -= SceneList_PropertyChanged, false);
                    sm.SceneLists.ForEach(scene => scene.ScenelistChanged -= SceneList_ScenelistChanged, false);
                }
                _intelligentSettings = value;
                // Any type other than NO follows the manager: new lists, removed lists, and
                // property or content changes of every list it already holds.
                if (_intelligentSettings.Type != ESceneListIntelligent.NO)
                {
                    sm.SceneListAdded += SM_SceneListAdded;
                    sm.SceneListRemoved += SM_SceneListRemoved;
                    sm.SceneLists.ForEach(scene => scene.PropertyChanged += SceneList_PropertyChanged, false);
                    sm.SceneLists.ForEach(scene => scene.ScenelistChanged += SceneList_ScenelistChanged, false);
                }
                OnPropertyChanged(new PropertyChangedEventArgs("IntelligentSelection", value));
                // Membership is recomputed against every list the manager holds. With type NO the
                // test is false for all of them, so every such list is removed, including ones
                // added by hand.
                foreach (ISceneList scenelist in sm.SceneLists)
                {
                    if (scenelistMeetsRequirements(scenelist))
                        addSceneList(scenelist);
                    else
                        removeSceneList(scenelist);
                }
            }
        }

        /// <summary>
        /// Lists the manager adds later are only watched, and possibly added, when a real selection
        /// type is active; with NO nothing happens.
        /// </summary>
        private void SM_SceneListAdded(object sender, SceneListEventArgs e)
        {
            switch (_intelligentSettings.Type)
            {
                case ESceneListIntelligent.Numbers:
                case ESceneListIntelligent.Text:
                case ESceneListIntelligent.Property:
                    e.SceneList.PropertyChanged += SceneList_PropertyChanged;
                    e.SceneList.ScenelistChanged += SceneList_ScenelistChanged;
                    if (scenelistMeetsRequirements(e.SceneList))
                        addSceneList(e.SceneList);
                    break;
            }
        }
        /// <summary>
        /// Any property change of a watched list, such as renaming or renumbering, re-runs the
        /// test, so the list can join or leave the group at once.
        /// </summary>
        private void SceneList_PropertyChanged(object sender, PropertyChangedEventArgs args)
        {
            ISceneList lis = sender as ISceneList;
            if (lis == null)
                return;
            if (scenelistMeetsRequirements(lis))
                addSceneList(lis);
            else
                removeSceneList(lis);
        }
        /// <summary>
        /// Content messages are handled by type: ADDED may add the list, and REMOVED or
        /// CUELIST_REMOVED may drop it if it no longer qualifies. Other message types and
        /// non-ScenelistChangedMessage messages are ignored.
        /// </summary>
        private void SceneList_ScenelistChanged(IMessage message)
        {
            ScenelistChangedMessage smessage = message as ScenelistChangedMessage;
            if (smessage == null)
                return;
            if (smessage.Type == ScenelistChangedMessage.EChangeType.ADDED)
            {
                //Load Scenelist
                ISceneList scenelist = sm.GetSceneListByID(smessage.ScenelistID);
                // An ID the manager does not know gives null, which fails the test, so nothing is
                // added.
                if (scenelistMeetsRequirements(scenelist))
                    addSceneList(scenelist);
            }
            else if (smessage.Type == ScenelistChangedMessage.EChangeType.REMOVED)
            {
                ISceneList scenelist = sm.GetSceneListByID(smessage.ScenelistID);
                if (!scenelistMeetsRequirements(scenelist))
                    removeSceneList(scenelist);
            }
            else if (smessage.Type == ScenelistChangedMessage.EChangeType.CUELIST_REMOVED)
            {
                ISceneList scenelist = sm.GetSceneListByID(smessage.ScenelistID);
                if (scenelist != null && !scenelistMeetsRequirements(scenelist))
                    removeSceneList(scenelist);
            }
        }

        /// <summary>
        /// The intelligent handlers are detached first, so a list the manager drops is no longer
        /// watched even when it was not a member.
        /// </summary>
        private void SM_SceneListRemoved(object sender, SceneListEventArgs e)
        {
            e.SceneList.PropertyChanged -= SceneList_PropertyChanged;
            e.SceneList.ScenelistChanged -= SceneList_ScenelistChanged;
            if (SceneLists.Contains(e.SceneList))
                removeSceneList(e.SceneList);
        }

        /// <summary>
        /// Decides membership for intelligent selection; any null list and the type NO return
        /// false. Numbers is an inclusive range: with Min 10 and Max 20, numbers 10 and 20 qualify
        /// and 21 does not, because !(Max &lt; n) means n &lt;= Max.
        /// </summary>
        private bool scenelistMeetsRequirements(ISceneList scenelist)
        {
            if (scenelist == null)
                return false;
            switch (_intelligentSettings.Type)
            {
                case ESceneListIntelligent.Property:
                    // Property matching flattens all entries of all scenes into their property
                    // types and succeeds if any one type is in the configured set; a list without
                    // scenes or entries never matches.
                    return scenelist.Scenes.SelectMany(
                        scene => scene.SceneEntrys.Select(entry => entry.DeviceProperty.PropertyType)).
                        Any(type => _intelligentSettings.Propertys.Contains(type));
                case ESceneListIntelligent.Text:
                    // Text matching is a case-insensitive substring test on the list name, so
                    // "Front" matches a list named "frontwash".
                    return scenelist.Name.ContainsIgnoreCase(_intelligentSettings.Text);
                case ESceneListIntelligent.Numbers:
                    return _intelligentSettings.Min <= scenelist.Number &&
                        !(_intelligentSettings.Max < scenelist.Number);
            }
            return false;
        }
        #endregion

        public virtual string FQN
        {
            get
            {
                return "/SceneListGroup/" + ID;
            }
        }

        #region CueListCollection
        public event EventHandler SceneListAdded;
        public event EventHandler SceneListRemoved;

        private readonly ChangeEventList<ISceneList> _sceneLists;

        /// <summary>
        /// Each call returns a fresh copy taken under the lock, so callers may enumerate it while
        /// members are added or removed; later changes are not reflected in it.
        /// </summary>
        public ReadOnlyCollection<ISceneList> SceneLists
        {
            get
            {
                lock (_sceneLists)
                {
                    return _sceneLists.ToList().AsReadOnly();
                }
            }
        }

        public ReadOnlyCollection<IGUISceneList> GUISceneLists
        {
            get
            {
                lock (_sceneLists)
                {
                    return _sceneLists.Cast<IGUISceneList>().ToList().AsReadOnly();
                }
            }
        }

        /// <summary>
        /// Lookup is by exact, case-sensitive ID among current members and returns null when
        /// absent; the master parameter checks use it to enforce membership.
        /// </summary>
        public ISceneList this[string sceneListID]
        {
            get
            {
                lock (_sceneLists)
                {
                    return _sceneLists.FirstOrDefault(c => c.ID.Equals(sceneListID));
                }
            }
        }

        /// <summary>
        /// Null and disposed lists are rejected with exceptions before delegating; the bool result
        /// comes from addSceneLists.
        /// </summary>
        public bool addSceneList(ISceneList sceneList)
        {
            if (sceneList == null) throw new ArgumentNullException("sceneList");
            if (sceneList.IsDisposed) throw new InvalidOperationException("Can't add a disposed SceneList: " + sceneList.Name);

            return addSceneLists(sceneList.ToEnumerable());
        }

        /// <summary>
        /// Null entries and lists that are already members are dropped. If any remaining list is
        /// disposed, the call throws before anything is added, so a batch is all-or-nothing. It
        /// returns true and raises SceneListAdded once, still inside the lock, only when at least
        /// one list was added.
        /// </summary>
        public bool addSceneLists(IEnumerable<ISceneList> sceneLists)
        {
            if (sceneLists == null) throw new ArgumentNullException("sceneLists");
            List<ISceneList> filtered;
            lock (_sceneLists)
            {
                filtered = sceneLists.NotNull().Where(c => !_sceneLists.Contains(c)).ToList();
                if (filtered.Count > 0)
                {
                    if (filtered.Any(c => c.IsDisposed)) throw new InvalidOperationException("Can't add a disposed SceneList");
                    _sceneLists.AddRange(filtered);
                    foreach (var item in filtered)
                    {
                        AssignEvents(item, true);
                    }
                    if (SceneListAdded != null) SceneListAdded(this, EventArgs.Empty);
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// The handler is always removed first, so registering twice still leaves one subscription,
        /// and register=false only detaches.
        /// </summary>
        private void AssignEvents(ISceneList sl, bool register)
        {
            sl.PropertyChanged -= PropertyChangedEvent;
            if (register)
            {
                sl.PropertyChanged += PropertyChangedEvent;
            }
        }

        /// <summary>
        /// async void event handler for member lists. A disposed sender is removed from the group,
        /// and only "State" changes go on. NewValue must be an ESceneListState, or the cast throws.
        /// A RUNNING list that is releasing does not trigger the start reaction.
        /// </summary>
        private async void PropertyChangedEvent(object sender, PropertyChangedEventArgs args)
        {
            ISceneList sl = sender as ISceneList;
            if (sl == null)
                return;
            if (sl.IsDisposed)
            {
                log.Debug("Robust code is removing disposed Cuelist in PropertyChangedEvent: {0}", sl.Name);
                removeSceneList(sl);
                return;
            }

            if (!args.PropertyName.EqualsIgnoreCase("State", true))
                return;

            ESceneListState state = (ESceneListState)args.NewValue;
            switch (state)
            {
                case ESceneListState.RUNNING:
                    if (!sl.IsReleasing)
                        await OnScenelistStartAsync(sl);
                    break;
                case ESceneListState.STOPPED:
                    await OnScenelistStopAsync(sl);
                    break;
            }
        }

        /// <summary>
        /// Task.Yield moves the rest off the notifying call, so the list raising State is not
        /// blocked while this waits for a running reaction. After waiting, the state is checked
        /// again: if the list stopped meanwhile, the reaction is skipped and Pulse hands the turn
        /// to the next waiter, since this one consumed a wake-up without taking the flag.
        /// </summary>
        private async Task OnScenelistStartAsync(ISceneList sl)
        {
            await Task.Yield();
            lock (executionLock)
            {
                while (executionFlag)
                    Monitor.Wait(executionLock);
                if (sl.State == ESceneListState.STOPPED)
                {
                    Monitor.Pulse(executionLock);
                    return;
                }
                executionFlag = true;
            }

            try
            {
                // With no master set, any member starting triggers the behaviour; with a master
                // set, only that list does, and starts of other members are ignored.
                if (string.IsNullOrEmpty(_masterStartSceneListId) ||
                    Equals(_masterStartSceneListId, sl.ID))
                {
                    IEnumerable<ISceneList> changed;
                    // StopOthers stops every other member and PlayOthers starts them. The event
                    // carries the triggering ID and only the lists whose state actually changed;
                    // other behaviour values do nothing.
                    if (StartBehaviour == ESceneListStartBehaviour.StopOthers)
                    {
                        changed = await StopAllListsAsync(sl.ID);
                        if (SceneListsStopped != null) SceneListsStopped(this, new SceneListGroupActionEventArgs(sl.ID, changed));
                    }
                    else if (StartBehaviour == ESceneListStartBehaviour.PlayOthers)
                    {
                        changed = await StartAllListsAsync(sl.ID);
                        if (SceneListsStarted != null) SceneListsStarted(this, new SceneListGroupActionEventArgs(sl.ID, changed));
                    }
                }
            }
            finally
            {
                // The flag is cleared and one waiter woken even if the reaction throws, so later
                // reactions are not blocked forever.
                lock (executionLock)
                {
                    executionFlag = false;
                    Monitor.Pulse(executionLock);
                }
            }
        }

        /// <summary>
        /// Mirrors the start reaction but proceeds only if the list is still STOPPED after waiting,
        /// and only the StopOthers behaviour has an effect here.
        /// </summary>
        private async Task OnScenelistStopAsync(ISceneList sl)
        {
            await Task.Yield();
            lock (executionLock)
            {
                while (executionFlag)
                    Monitor.Wait(executionLock);
                if (sl.State != ESceneListState.STOPPED)
                {
                    Monitor.Pulse(executionLock);
                    return;
                }
                executionFlag = true;
            }
            try
            {
                // The stop master works like the start master: empty means any member, otherwise
                // only that ID reacts.
                if (string.IsNullOrEmpty(_masterStopSceneListId) ||
                    Equals(_masterStopSceneListId, sl.ID))
                {
                    if (StopBehaviour == ESceneListStopBehaviour.StopOthers)
                    {
                        var changed = await StopAllListsAsync(sl.ID);
                        if (SceneListsStopped != null) SceneListsStopped(this, new SceneListGroupActionEventArgs(sl.ID, changed));
                    }
                }
            }
            finally
            {
                lock (executionLock)
                {
                    executionFlag = false;
                    Monitor.Pulse(executionLock);
                }
            }
        }

        /// <summary>
        /// Starts all members except exceptId at the same time and waits for all of them. With a
        /// null exceptId, ID.Equals(null) is false for every member, so all are included. The
        /// result keeps only lists that changed state, because skipped, failed and disposed lists
        /// yield null.
        /// </summary>
        public async Task<IEnumerable<ISceneList>> StartAllListsAsync(string exceptId = null)
        {
            ISceneList[] results = await Task.WhenAll(SceneLists.Where((c) => !c.ID.Equals(exceptId)).
                Select(StartSceneListSilentlyAsync));
            return results.NotNull();
        }

        /// <summary>
        /// The group handler is detached before the start, so the State change caused by the group
        /// does not trigger another group reaction. It is attached again afterwards unless the list
        /// was disposed and already removed. The result is the list if it started, otherwise null.
        /// </summary>
        private Task<ISceneList> StartSceneListSilentlyAsync(ISceneList sl)
        {           
            AssignEvents(sl, false);
            return StartSceneListAsync(sl).
                ContinueWith(t =>
                {
                    // t.Result rethrows as an AggregateException if the start task faulted, and
                    // the handler is then not reattached.
                    bool? changed = t.Result;
                    if (changed == null)
                        return null;
                    AssignEvents(sl, true);
                    return (changed == true) ? sl : null;
                });
        }

        /// <summary>
        /// Three outcomes: null means disposed and removed from the group; false means already
        /// RUNNING or play still failing after retries; true means started.
        /// </summary>
        private async Task<bool?> StartSceneListAsync(ISceneList sl)
        {
            if (sl.IsDisposed)
            {
                log.Debug("Robust code is removing disposed Cuelist in StartSceneListAsync: {0}", sl.Name);
                removeSceneList(sl);
                return null;
            }
            if (sl.State == ESceneListState.RUNNING)
            {
                log.Debug("Skip Playing Cuelist {0} due to Group {1} config as Lists State is RUNNING.", sl.Name, Name);
                return false;
            }
            log.Debug("Playing Cuelist {0} due to Group {1} Config.", sl.Name, Name);

            bool worked = false;
            // Up to 10 play attempts with a 10 ms pause before every attempt but the first, so a
            // list that never plays costs about 90 ms before the warning.
            for (int i = 0; i < 10 && !worked; i++)
            {
                if (i > 0)
                    await Task.Delay(10);
                worked = sl.play();
            }
            if (!worked)
                log.Warn("Unable to play cuelist {0} from Group {1}.", sl.Name, Name);
            return worked;
        }

        /// <summary>
        /// Same shape as StartAllListsAsync but for stopping; the list that triggered the reaction
        /// is passed as exceptId so it is left alone.
        /// </summary>
        public async Task<IEnumerable<ISceneList>> StopAllListsAsync(string exceptId = null)
        {
            ISceneList[] results = await Task.WhenAll(SceneLists.Where((c) => !c.ID.Equals(exceptId)).
                Select(StopSceneListSilentlyAsync));
            return results.NotNull();
        }

        /// <summary>
        /// Detaching around the stop keeps the resulting STOPPED notification from running another
        /// stop reaction for each list stopped by the group.
        /// </summary>
        private Task<ISceneList> StopSceneListSilentlyAsync(ISceneList sl)
        {
            AssignEvents(sl, false);
            return StopSceneListAsync(sl).
                ContinueWith((t) =>
                {
                    bool? changed = t.Result;
                    if (changed == null)
                        return null;
                    AssignEvents(sl, true);

                    return (changed == true) ? sl : null;
                });
        }

        /// <summary>
        /// A releasing list is skipped like an already STOPPED one and reported as false, so it is
        /// absent from the changed set.
        /// </summary>
        private async Task<bool?> StopSceneListAsync(ISceneList sl)
        {
            if (sl.IsDisposed)
            {
                log.Debug("Robust code is removing disposed Cuelist in StopSceneListAsync: {0}", sl.Name);
                removeSceneList(sl);
                return null;
            }
            if (sl.IsReleasing)
            {
                log.Debug("Skip Stopping Cuelist {0} due to Group {1} config as List is releasing.", sl.Name, Name);
                return false;
            }
            if (sl.State == ESceneListState.STOPPED)
            {
                log.Debug("Skip Stopping Cuelist {0} due to Group {1} config as Lists State is STOPPED.", sl.Name, Name);
                return false;
            }
            log.Debug("Stopping Cuelist {0} due to Group {1} config.", sl.Name, Name);

            bool worked = false;
            // Same retry rule as playing: at most 10 stop attempts, 10 ms apart.
            for (int i = 0; i < 10 && !worked; i++)
            {
                if (i > 0)
                    await Task.Delay(10);
                worked = sl.stop();
            }
            if (!worked)
                log.Warn("Unable to stop cuelist {0} from Group {1}.", sl.Name, Name);
            return worked;
        }

        /// <summary>
        /// Null throws; otherwise the call delegates, and the result says whether the list was a
        /// member.
        /// </summary>
        public bool removeSceneList(ISceneList sceneList)
        {
            if (sceneList == null) throw new ArgumentNullException("sceneList");
            return removeSceneLists(sceneList.ToEnumerable());
        }

        /// <summary>
        /// The group handler is detached from every given list, members or not, and the input is
        /// enumerated a second time for filtering. If a removed list was a master, that master is
        /// cleared, so any member triggers again. It returns true and raises SceneListRemoved once
        /// only when something was removed.
        /// </summary>
        public bool removeSceneLists(IEnumerable<ISceneList> sceneLists)
        {
            if (sceneLists == null) throw new ArgumentNullException("sceneLists");
            List<ISceneList> filtered;
            lock (_sceneLists)
            {
                foreach (var item in sceneLists)
                {
                    AssignEvents(item, false);
                }
                filtered = sceneLists.Where(c => _sceneLists.Contains(c)).ToList();
                if (filtered.Count > 0)
                {
                    _sceneLists.RemoveRange(filtered);
                    if (_masterStartSceneListId != null && filtered.Select(c => c.ID).Contains(_masterStartSceneListId))
                        _masterStartSceneListId = null;
                    if (_masterStopSceneListId != null && filtered.Select(c => c.ID).Contains(_masterStopSceneListId))
                        _masterStopSceneListId = null;
                    if (SceneListRemoved != null) SceneListRemoved(this, EventArgs.Empty);
                    return true;
                }
            }
            return false;
        }
        #endregion

        #region Save & load
        public bool Dirty { get; protected set; }

        /// <summary>
        /// Writes the ID, then the parameters, then one "SceneList" child per member holding only
        /// its ID. A ParameterValueContainer, such as a master selection, is saved as a pair of its
        /// ID and value. Dirty is reset only when the context asks for it.
        /// </summary>
        void ILumosSaveable.saveToManagedTree(ManagedTreeItem item, LumosIOContext context)
        {
            item.setValue("ID", ID);
            item.AddChildren(Parameters.SaveParameters((p) =>
            {
                object o = getParameter(p);
                ParameterValueContainer pvc = o as ParameterValueContainer;
                return pvc != null ? Pair.Create(pvc.ID, pvc.Value) : o;
            }));

            foreach (var ls in SceneLists)
            {
                ManagedTreeItem cuelistIdt = new ManagedTreeItem("SceneList");
                cuelistIdt.setValue("ID", ls.ID);
                item.AddChild(cuelistIdt);
            }
            if (context.ResetDirty)
                Dirty = false;
        }

        /// <summary>
        /// Members are loaded before parameters on purpose: setParameter accepts a master ID only
        /// for a current member, so the reverse order would drop the saved masters.
        /// </summary>
        void ILumosSaveable.loadFromManagedTree(ManagedTreeItem item, LumosIOContext context)
        {
            foreach (var sublist in item.GetChildren("SceneList"))
            {
                // Children without a string ID are skipped; IDs the manager cannot resolve become
                // a warning in the IO context instead of stopping the load.
                if (!sublist.hasValue<string>("ID"))
                    continue;
                string ids = sublist.getValue<string>("ID");
                ISceneList csl = SceneListManager.getInstance().GetSceneListByID(ids);
                if (csl != null)
                    addSceneList(csl);
                else
                    context.PushIOError(new IOError(EErrorType.WARNING,
                        Translatable._("Unable to find Scenelist with id: {0}", ids),
                        Name));
            }
            // Unknown parameter keys are logged and skipped, so a saved file with extra parameters
            // still loads.
            item.Children.LoadParameters((key, value) =>
            {
                SceneListGroupParameter p = this.WithName(key, false);
                if (p != null)
                {
                    // Pairs written by the save are turned back into ParameterValueContainer,
                    // matching how the masters were stored.
                    Pair<string, object> pvc = value as Pair<string, object>;
                    if (pvc == null)
                        setParameter(p, value);
                    else
                        setParameter(p, new ParameterValueContainer(pvc.Left, pvc.Right));
                }
                else
                    log.Debug("Unable to load Parameter \"{0}\" as Parameter was not found.", key);
            });
            if (context.ResetDirty)
                Dirty = false;
        }
        #endregion

        #region Parameter

        /// <summary>
        /// Shared sentinel for "no master"; its ID "EMPTY" is accepted by testParameter and
        /// setParameter and clears the master.
        /// </summary>
        private static readonly ParameterValueContainer EMPTY_MASTER_SCENELIST =
            new ParameterValueContainer("EMPTY", "");

        /// <summary>
        /// Built fresh on each call, so the master options always reflect current members: the
        /// sentinel first, then one option per member with "&lt;Unknown&gt;" for a null name. Four
        /// fixed parameters come first, then the configuration's, then any subclass extras.
        /// </summary>
        public List<SceneListGroupParameter> Parameters
        {
            get
            {
                // Fixing Gui Options here.. Because Order is important
                List<ParameterValueContainer> options = new List<ParameterValueContainer>();
                options.Add(EMPTY_MASTER_SCENELIST);
                options.AddRange(SceneLists.Select(c => new ParameterValueContainer(c.ID, c.Name ?? "<Unknown>")));

                List<SceneListGroupParameter> paras = new List<SceneListGroupParameter> 
                {
                    new SceneListGroupParameter(ParameterBase.PARA_NAME, typeof(string)),
                    new SceneListGroupParameter("Number", typeof(uint)),
                    new SceneListGroupParameter(SceneListGroupParameter.MASTER_START_SCENELIST, typeof(string),
                        EGenericParameterOptions.RESTRICT_OPTIONS, options.ToArray()),
                    new SceneListGroupParameter(SceneListGroupParameter.MASTER_STOP_SCENELIST, typeof(string),
                        EGenericParameterOptions.RESTRICT_OPTIONS, options.ToArray()),
                };
                paras.AddRange(_config.Parameters.Cast<SceneListGroupParameter>());
                var enu = ParametersInternal;
                if (enu != null)
                    paras.AddRange(enu);
                return paras;
            }
        }

        protected virtual IEnumerable<SceneListGroupParameter> ParametersInternal
        {
            get
            {
                return null;
            }
        }

        /// <summary>
        /// Name and Number come from the properties. A master returns the sentinel when unset or no
        /// longer a member, otherwise a container of ID and name. Other parameters go to the
        /// configuration, and a null from it falls through to the subclass hook.
        /// </summary>
        public object getParameter(SceneListGroupParameter parameter)
        {
            string name = parameter.Name;
            if (Equals(name, ParameterBase.PARA_NAME))
            {
                return Name;
            }
            else if (Equals(name, "Number"))
            {
                return Number;
            }
            else if (Equals(name, SceneListGroupParameter.MASTER_START_SCENELIST) ||
                Equals(name, SceneListGroupParameter.MASTER_STOP_SCENELIST))
            {
                string id = Equals(name, SceneListGroupParameter.MASTER_START_SCENELIST) ?
                    _masterStartSceneListId : _masterStopSceneListId;
                if (string.IsNullOrEmpty(id))
                    return EMPTY_MASTER_SCENELIST;
                ISceneList m = this[id];
                if (m == null)
                    return EMPTY_MASTER_SCENELIST;
                return new ParameterValueContainer(m.ID, m.Name ?? "<Unknown>");
            }
            else
            {
                var ret = _config.getParameter(parameter);
                return ret ?? getParameterInternal(parameter);
            }
        }

        protected virtual object getParameterInternal(SceneListGroupParameter parameter) { return null; }

        /// <summary>
        /// A null parameter yields a null name, skips the named cases and goes to the
        /// configuration. A master value may be a plain ID string or a container, and is valid only
        /// if it names a current member or the sentinel.
        /// </summary>
        public bool testParameter(SceneListGroupParameter parameter, object value)
        {
            string name = parameter?.Name;
            if (Equals(name, ParameterBase.PARA_NAME))
                return value is string;
            else if (Equals(name, "Number"))
                return value is uint;
            else if (Equals(name, SceneListGroupParameter.MASTER_START_SCENELIST) ||
                Equals(name, SceneListGroupParameter.MASTER_STOP_SCENELIST))
            {
                // ID or ParameterValueContainer
                ParameterValueContainer p = value as ParameterValueContainer;
                string id = value as string ?? (p != null ? p.ID : null);
                if (string.IsNullOrEmpty(id))
                    return false;
                if (this[id] != null)
                    return true;
                if (Equals(id, EMPTY_MASTER_SCENELIST.ID))
                    return true;
                return false;
            }
            else if (_config.testParameter(parameter, value))
                return true;
            else
                return testParameterInternal(parameter, value);
        }

        /// <summary>
        /// The default accepts everything, so any parameter the configuration rejects still passes
        /// the test unless a subclass overrides this.
        /// </summary>
        protected virtual bool testParameterInternal(SceneListGroupParameter parameter, object value)
        {
            return true;
        }

        /// <summary>
        /// Name and Number use direct casts, so a wrong value type throws; callers should run
        /// testParameter first. Those setters raise their own change event and the success path
        /// raises a second ParameterChangedEventArgs.
        /// </summary>
        public bool setParameter(SceneListGroupParameter parameter, object value)
        {
            string name = parameter.Name;
            bool worked = false;
            if (worked = Equals(name, ParameterBase.PARA_NAME))
                Name = (string)value;
            else if (worked = Equals(name, "Number"))
                Number = (uint)value;
            else if (Equals(name, SceneListGroupParameter.MASTER_START_SCENELIST) ||
                Equals(name, SceneListGroupParameter.MASTER_STOP_SCENELIST))
            {
                ParameterValueContainer p = value as ParameterValueContainer;
                string id = value as string ?? (p != null ? p.ID : null);
                // A master ID that is neither a member nor the sentinel leaves worked false and
                // keeps the old master; the sentinel stores null, so any member triggers again.
                if (id != null)
                {
                    if (this[id] != null)
                    {
                        if (Equals(name, SceneListGroupParameter.MASTER_START_SCENELIST))
                            _masterStartSceneListId = id;
                        else
                            _masterStopSceneListId = id;
                        worked = true;
                    }
                    else if (Equals(id, EMPTY_MASTER_SCENELIST.ID))
                    {
                        if (Equals(name, SceneListGroupParameter.MASTER_START_SCENELIST))
                            _masterStartSceneListId = null;
                        else
                            _masterStopSceneListId = null;
                        worked = true;
                    }
                }
            }
            else if (_config.setParameter(parameter, value))
                worked = true;
            else
                worked = setParameterInternal(parameter, value);
            // Listeners are notified only when some branch accepted the value; a rejected value
            // changes nothing and returns false.
            if (worked) OnPropertyChanged(new ParameterChangedEventArgs("Parameter", parameter, value));
            return worked;
        }

        protected virtual bool setParameterInternal(SceneListGroupParameter parameter, object value)
        {
            return false;
        }
        #endregion

        #region Lookup
        /// <summary>
        /// path = /SceneListGroup/&lt;ID&gt;/&lt;Sub Selector&gt;
        /// </summary>
        /// <param name="parts"></param>
        /// <returns></returns>
        public object lookupSceneListGroup(string[] parts, int pointer)
        {
            // pointer indexes the part after the group ID. With parts ["SceneList", "a1"] and
            // pointer 0, the member with ID "a1" is returned, or null if none. A lone "SceneList"
            // returns all members, and any other selector returns null.
            if (parts.Length == pointer) return this;
            else if (parts[pointer].EqualsIgnoreCase("SceneList", true))
            {
                if (parts.Length == pointer + 1) return GUISceneLists;
                else
                {
                    return SceneLists.Cast<IGUISceneList>().FirstOrDefault(d => d.ID.Equals(parts[pointer + 1]));
                }
            }
            return null;
        }
        #endregion

        #region Disposable
        /// <summary>
        /// Tear-down runs in this order: base hook, intelligent subscriptions removed as in the
        /// IntelligentSellection setter, group handlers detached from members, members cleared
        /// under the lock, then SceneListRemoved and Disposed raised once each.
        /// </summary>
        protected override void DisposeHook(bool disposing)
        {
            base.DisposeHook(disposing);
            if (_intelligentSettings.Type != ESceneListIntelligent.NO)
            {
                sm.SceneListAdded -= SM_SceneListAdded;
                sm.SceneListRemoved -= SM_SceneListRemoved;
                sm.SceneLists.ForEach(scene => scene.PropertyChanged -= SceneList_PropertyChanged, false);
                sm.SceneLists.ForEach(scene => scene.ScenelistChanged -= SceneList_ScenelistChanged, false);
            }
            SceneLists.ForEach(c => AssignEvents(c, false), false);
            lock (_sceneLists)
            {
                _sceneLists.Clear();
            }
            if (SceneListRemoved != null) SceneListRemoved(this, EventArgs.Empty);
            if (Disposed != null) Disposed(this, EventArgs.Empty);
        }

        /// <summary>
        /// Builds a parameter through the constructor overload that also takes a display name and
        /// option values.
        /// </summary>
        private static SceneListGroupParameter GetParameterInstance(string name, string displayName, Type paraType, object[] vals)
        {
            return new SceneListGroupParameter(name, paraType, displayName, vals);
        }
        #endregion
    }
}
