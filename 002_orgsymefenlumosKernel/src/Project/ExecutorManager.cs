/*
 * Manages the project's executors and executor pages as two project resources and tracks which
 * page each GUI session has selected. Creation methods give each new item the next number and a
 * name derived from the existing names, then add it under a lock. The resources' add and remove
 * notifications run through private handlers that send change messages and raise events. For each
 * session, a list keeps the selected page at its front, and the paging methods step through pages
 * ordered by PageNumber, wrapping at the ends. initialize must run first because it creates both
 * resources and registers settings, naming lookups and the message producer; shutdown removes
 * those registrations.
 */
#region

using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using LumosLIB.Kernel.Log;
using LumosLIB.Tools;
using LumosLIB.Tools.I18n;
using org.symefen.lumos.Kernel.Exceptions;
using org.symefen.lumos.Kernel.Executor;
using org.symefen.lumos.Kernel.GUISession;
using org.symefen.lumos.Kernel.Messaging;
using org.symefen.lumos.Kernel.Messaging.Message;
using org.symefen.lumos.Kernel.Messaging.Producer;
using org.symefen.lumos.Kernel.Naming;
using org.symefen.lumos.Kernel.Resource;
using org.symefen.lumos.Kernel.Run;
using org.symefen.lumos.Kernel.Settings;
using IExecutor = org.symefen.lumos.Kernel.Executor.IExecutor;
using AbstractChangedMessage = org.symefen.lumos.Kernel.Messaging.Message.AbstractChangedMessage;

#endregion

namespace org.symefen.lumos.Kernel.Project
{
    using Executor = org.symefen.lumos.Kernel.Executor.Executor;

    public sealed class ExecutorManager : AbstractManagerAndService, IExecutorManager, ILumosProjectManager, IMessageProducer,
        IProjectResourceUser<IExecutor>, IProjectResourceUser<IExecutorPage>
    {
        private const string LISTENER_METADATA_EXECUTOR_ID = "{11a4f24e-85e8-4578-a2ea-730a4e8ae889}";
        private const string LISTENER_METADATA_EXECUTOR_PAGE_ID = "{71058399-a8fe-4132-9020-2f3b052308e2}";
        /// <summary>
        /// Single shared instance, created when the type is initialized and handed out by
        /// getInstance.
        /// </summary>
        private static readonly ExecutorManager _instance = new ExecutorManager();

        /// <summary>
        /// Maps a session name to that session's page list. Index 0 is the selected page, and later
        /// entries are pages added without being made current. The dictionary is locked while the
        /// map is read or changed, and each list is locked on its own while its contents change.
        /// </summary>
        private readonly Dictionary<string, List<IExecutorPage>> selectedExecutorPage =
            new Dictionary<string, List<IExecutorPage>>();

        /// <summary>
        /// Both resources are assigned in IManager.initialize, so members that read them must not
        /// run before it.
        /// </summary>
        private IProjectResource<IExecutor> _executors;
        private IProjectResource<IExecutorPage> _executorPages;

        public static IExecutorManager getInstance()
        {
            return _instance;
        }

        public event LumosMessageEvent OnExecutorChanged;
        public event LumosMessageEvent OnExecutorPageChanged;
        public event LumosMessageEvent SelectedExecutorPageChanged;
        public event EventHandler<ExecutorEventArgs> ExecutorAdded;
        public event EventHandler<ExecutorEventArgs> ExecutorRemoved;
        public event EventHandler<ExecutorPageEventArgs> ExecutorPageAdded;
        public event EventHandler<ExecutorPageEventArgs> ExecutorPageRemoved;
        public event EventHandler<SelectedExecutorPageEventArgs> ExecutorPageSelected;

        public IEnumerable<IExecutor> Executors
        {
            // Returns a copied snapshot, so callers can iterate it while executors are added or
            // removed.
            get { return _executors.ToList().AsReadOnly(); }
        }

        public ReadOnlyCollection<IGUIExecutor> GUIExecutors
        {
            // Cast throws InvalidCastException if any executor does not implement IGUIExecutor.
            get { return Executors.Cast<IGUIExecutor>().ToList().AsReadOnly(); }
        }

        public IEnumerable<IExecutorPage> ExecutorPages
        {
            get { return _executorPages.ToList().AsReadOnly(); }
        }

        public ReadOnlyCollection<IGUIExecutorPage> GUIExecutorPages
        {
            get { return _executorPages.Cast<IGUIExecutorPage>().ToList().AsReadOnly(); }
        }

        /// <summary>
        /// Returns the front entry of the session's list. If the session has no entry or its list
        /// is empty, it falls back to the first page in resource order, not the lowest PageNumber.
        /// A null session name returns null.
        /// </summary>
        public IExecutorPage getSelectedExecutorPage(string sessionName)
        {
            if (sessionName == null) return null;

            lock (selectedExecutorPage)
            {
                if (selectedExecutorPage.ContainsKey(sessionName))
                {
                    IExecutorPage page = selectedExecutorPage[sessionName].FirstOrDefault();
                    if (page != null) return page;
                }

                return ExecutorPages.FirstOrDefault();
            }
        }

        /// <summary>
        /// A null sessionName throws here, because the dictionary rejects null keys. The page must
        /// implement IGUIExecutorPage, since it is cast to build the message.
        /// </summary>
        public void setSelectedExecutorPage(string sessionName, IExecutorPage page, bool setFirst = true)
        {
            List<IExecutorPage> value;
            lock (selectedExecutorPage)
            {
                // Only the dictionary lookup or insert is done under the map lock; the list is
                // then locked on its own, so work on one session's list does not block the others.
                if (!selectedExecutorPage.ContainsKey(sessionName))
                    selectedExecutorPage[sessionName] = value = new List<IExecutorPage>();
                else
                    value = selectedExecutorPage[sessionName];
            }

            lock (value)
            {
                // Removing before inserting moves an existing entry to the front instead of
                // duplicating it; for example [A,B,C] with B becomes [B,A,C]. The message and the
                // ExecutorPageSelected event are raised while the list is still locked.
                if (setFirst)
                {
                    value.Remove(page);
                    value.Insert(0, page);
                    OnSelectedExecutorPageChanged(new SelectedExecutorPageChangeMessage(sessionName,
                                                                                        ((IGUIExecutorPage) page).ID,
                                                                                        AbstractChangedMessage.
                                                                                            EChangeType.Changed));
                    if (ExecutorPageSelected != null)
                        ExecutorPageSelected(this, new SelectedExecutorPageEventArgs(page, sessionName));
                }
                else if (!value.Contains(page))
                {
                    value.Add(page);
                }
            }
        }

        /// <summary>
        /// Moves to the page with the next higher PageNumber and wraps to the lowest. With pages
        /// numbered 1, 2, 3 and 3 selected, index 2 becomes 3, which is not below Count, so page 1
        /// is chosen. With zero or one page nothing changes.
        /// </summary>
        public void setSelectedExecutorPageUp(string sessionName)
        {
            if (ExecutorPages.Count() <= 1)
                return;

            IExecutorPage selected = getSelectedExecutorPage(sessionName);
            List<IExecutorPage> orderedPages = ExecutorPages.OrderBy(p => p.PageNumber).ToList();

            // If the selected page is null or not in the list, IndexOf gives -1, so the increment
            // picks the first page.
            int index = orderedPages.IndexOf(selected);
            if (++index < orderedPages.Count)
                setSelectedExecutorPage(sessionName, orderedPages[index]);
            else
                setSelectedExecutorPage(sessionName, orderedPages.First());
        }

        /// <summary>
        /// Mirror of setSelectedExecutorPageUp. From the lowest number it wraps to the highest, and
        /// an unknown selection (-1 then -2) also picks the last page.
        /// </summary>
        public void setSelectedExecutorPageDown(string sessionName)
        {
            if (ExecutorPages.Count() <= 1)
                return;

            IExecutorPage selected = getSelectedExecutorPage(sessionName);
            List<IExecutorPage> orderedPages = ExecutorPages.OrderBy(p => p.PageNumber).ToList();

            int index = orderedPages.IndexOf(selected);
            if (--index >= 0)
                setSelectedExecutorPage(sessionName, orderedPages[index]);
            else
                setSelectedExecutorPage(sessionName, orderedPages.Last());
        }

        /// <summary>
        /// Selects the page with the lowest PageNumber; with one page or none it returns without
        /// selecting.
        /// </summary>
        public void setSelectedExecutorPageFirst(string sessionName)
        {
            if (ExecutorPages.Count() <= 1)
                return;

            IOrderedEnumerable<IExecutorPage> orderedPages = ExecutorPages.OrderBy(p => p.PageNumber);
            setSelectedExecutorPage(sessionName, orderedPages.First());
        }

        public void setSelectedExecutorPageLast(string sessionName)
        {
            if (ExecutorPages.Count() <= 1)
                return;

            // Ordering descending makes First the page with the highest PageNumber.
            IOrderedEnumerable<IExecutorPage> orderedPages = ExecutorPages.OrderByDescending(p => p.PageNumber);
            setSelectedExecutorPage(sessionName, orderedPages.First());
        }

        public IExecutor GetExecutorByID(string executorID)
        {
            // executorID must not be null, since Equals is called on it; an unknown ID returns
            // null.
            return _executors.FirstOrDefault(c => executorID.Equals(c.ID));
        }

        public bool removeExecutor(IExecutor executor)
        {
            lock (_executors)
            {
                log.Debug("Removing Executor {0}, Number: {1}, Name: {2}", executor.ID, executor.ExecutorNumber,
                          executor.Name);
                // The resource's Remove returns a nullable bool, and null counts as not removed.
                // Cleanup from pages, plus the message and event, runs in OnExecutorRemoved when
                // the resource raises ItemRemoved for the current project.
                bool ret = _executors.Remove(executor) ?? false;
                if (ret) log.Debug("Removed Executor {0}", executor.ID);
                return ret;
            }
        }

        public IExecutor createNewExecutor()
        {
            IExecutor ret = new Executor(Guid.NewGuid().ToString());
            // The new number is one above the highest in use, or 1 when there are none; for
            // example, used numbers {1, 2, 7} give 8. Gaps are not reused.
            ret.ExecutorNumber = UsedExecutorNumbers().DefaultIfEmpty(0u).Max() + 1;
            ret.Name = LumosTools.NextName(Executors.Select(c => c.Name), ret.Name);

            if (addExecutor(ret)) {
                log.Debug("Created new Executor {0}, Number: {1}, Name: {2}", ret.ID, ret.ExecutorNumber, ret.Name);
            }

            // The executor is returned even if addExecutor rejected it.
            return ret;
        }

        public IExecutorPage GetExecutorPageByID(string executorPageId)
        {
            // executorPageId must not be null; an unknown ID returns null.
            return _executorPages.FirstOrDefault(c => executorPageId.Equals(c.ID));
        }

        public bool removeExecutorPage(IExecutorPage executorPage)
        {
            lock (_executorPages)
            {
                // Null from the resource is treated as false. Session selections that pointed at
                // the page are cleared in OnExecutorPageRemoved.
                bool? ret = _executorPages.Remove(executorPage);
                return ret ?? false;
            }
        }

        public IExecutorPage createNewExecutorPage()
        {
            // Whether to fill the new page with executors comes from the storage setting
            // registered in registerSettings.
            return
                createNewExecutorPage(
                                      SettingsManager.getInstance().getSetting<bool>(ESettingsType.Storage,
                                                                                     "EXECUTOR_PAGE.CREATE_INITIAL_EXECUTORS",
                                                                                     true));
        }

        public IExecutorPage createNewExecutorPage(bool createInitialExecutorSet)
        {
            IExecutorPage ret = new ExecutorPage(Guid.NewGuid().ToString());
            // Numbered like executors: one above the highest page number in use, or 1 for the
            // first page.
            ret.PageNumber = UsedExecutorPageNumbers().DefaultIfEmpty(0u).Max() + 1;
            ret.Name = LumosTools.NextName(ExecutorPages.Select(c => c.Name), ret.Name);

            if (addExecutorPage(ret)) {
                log.Debug("Created new Executor Page {0}, Number: {1}, Name: {2}", ret.ID, ret.PageNumber, ret.Name);

                // The initial executors are created only when the page was actually added, so a
                // rejected page gets no executors.
                if (createInitialExecutorSet) {
                    createNewExecutorPageSet(ret);
                }
            }

            return ret;
        }

        /// <summary>
        /// Each executor is first created and added to the global executor list, and only then
        /// attached to the page as a group.
        /// </summary>
        public void createNewExecutorPageSet(IExecutorPage executorPage)
        {
            // Create initial Executors
            List<IExecutor> initialExecutors = new List<IExecutor>();

            // With a count of zero or less, the loop creates nothing and the page receives an
            // empty list.
            int execCount = SettingsManager.getInstance().getSetting<int>(ESettingsType.Storage,
                                                                          "EXECUTOR_PAGE.INITIAL_EXECUTORS_COUNT", true);
            for (int x = 0; x < execCount; x++) {
                initialExecutors.Add(createNewExecutor());
            }

            if (executorPage.addExecutor(initialExecutors))
                log.Debug("Added {0} new Executors to Executor Page {1}", initialExecutors.Count, executorPage.ID);
        }

        public bool IsExecutorNumberUnique(uint number)
        {
            // Returns true when there are no executors.
            return _executors.All(c => c.ExecutorNumber != number);
        }

        public HashSet<uint> UsedExecutorNumbers()
        {
            // Feeds the numbering in createNewExecutor; duplicate numbers collapse into a single
            // entry in the set.
            return _executors.Select(c => c.ExecutorNumber).ToHashSet();
        }

        public IExecutor GetExecutorByNumber(uint number)
        {
            return _executors.FirstOrDefault(c => c.ExecutorNumber == number);
        }

        public bool IsExecutorPageNumberUnique(uint number)
        {
            return _executorPages.All(c => c.PageNumber != number);
        }

        public HashSet<uint> UsedExecutorPageNumbers()
        {
            return _executorPages.Select(c => c.PageNumber).ToHashSet();
        }

        public IExecutorPage GetExecutorPageByNumber(uint number)
        {
            return _executorPages.FirstOrDefault(c => c.PageNumber == number);
        }

        private bool addExecutor(IExecutor executor)
        {
            lock (_executors)
            {
                // Contains returns a nullable bool, and only an explicit true rejects the add, so
                // null counts as absent. Check and add share one lock so two callers cannot both
                // add the same executor.
                bool? ret = _executors.Contains(executor);
                if (ret == true) return false;

                _executors.Add(executor);
                return true;
            }
        }

        private bool addExecutorPage(IExecutorPage executorPage)
        {
            lock (_executorPages)
            {
                bool? ret = _executorPages.Contains(executorPage);
                if (ret == true) return false;

                _executorPages.Add(executorPage);
                return true;
            }
        }

        #region Manager Implementation

        /// <summary>
        /// Order matters: settings are registered before anything reads them, and the resource
        /// handlers are attached right after each resource is created. The handlers act only when
        /// e.CurrentProject is set, so adds and removes for other projects send no messages or
        /// events. initializeManager runs last.
        /// </summary>
        void IManager.initialize()
        {
            // Register Settings
            registerSettings();

            NamingManager.getInstance().registerMapping("ExecutorManager", lookupExecutorManager);
            NamingManager.getInstance().registerMapping("Executor", lookupExecutor);
            NamingManager.getInstance().registerMapping("ExecutorPage", lookupExecutorPage);

            // Register MessageProducer
            MessageManager.getInstance().registerMessageProducer(this);

            // SessionManager Events
            SessionManager.getInstance().SessionDeregistered += ExecutorManager_SessionDeregistered;

            // Register Executors
            _executors = ProjectManager.getInstance().registerProjectResource<IExecutor>("Executors.xml", "Executors",
                                                                                         this, "Executor List");
            _executors.ItemAdded +=
                (o, e) => { if (e.CurrentProject) OnExecutorAdded(e.Item); };
            _executors.ItemRemoved += (o, e) => { if (e.CurrentProject) OnExecutorRemoved(e.Item); };

            // Register ExecutorPages
            _executorPages = ProjectManager.getInstance().registerProjectResource<IExecutorPage>(
                                                                                                 "ExecutorPages.xml",
                                                                                                 "ExecutorPages", this,
                                                                                                 "Executor Page List");
            _executorPages.ItemAdded +=
                (o, e) => { if (e.CurrentProject) OnExecutorPageAdded(e.Item); };
            _executorPages.ItemRemoved +=
                (o, e) => { if (e.CurrentProject) OnExecutorPageRemoved(e.Item); };

            initializeManager();
        }

        /// <summary>
        /// The producer deregistration ignores NotRegisteredException so that the rest of shutdown
        /// still runs when the producer was never registered.
        /// </summary>
        void IManager.shutdown()
        {
            shutdownManager();

            // SessionManager Events
            SessionManager.getInstance().SessionDeregistered -= ExecutorManager_SessionDeregistered;

            try {
                MessageManager.getInstance().deregisterMessageProducer(this);
            }
            catch (NotRegisteredException) {
            }

            // Deregister Mapping
            NamingManager.getInstance().deregisterMapping("Executor");
            NamingManager.getInstance().deregisterMapping("ExecutorPage");
            NamingManager.getInstance().deregisterMapping("ExecutorManager");
        }

        ReadOnlyCollection<Type> IManager.ManagerDependencies
        {
            get
            {
                // A new list is built on each read; it names the manager types this manager
                // declares as dependencies.
                return new List<Type> {
                                          typeof(Resource.ResourceManager),
                                          typeof(NamingManager),
                                          typeof(MessageManager),
                                          typeof(ProjectManager),
                                          typeof(SceneListManager),
                                          typeof(SettingsManager)
                                      }.AsReadOnly();
            }
        }

        bool IManager.IsInitialized
        {
            get { return base.IsInitialized; }
        }

        string IMessageProducer.ProducerID
        {
            // Messages from this producer are identified by the manager's name.
            get { return ((IManager) this).ManagerName; }
        }

        ManagedTreeItem IProjectResourceUser<IExecutor>.SaveItem(IExecutor item, LumosIOContext context)
        {
            // Each executor is saved under a tree node named "Executor" and writes its own fields
            // into it.
            var ret = new ManagedTreeItem("Executor");
            item.saveToManagedTree(ret, context);
            return ret;
        }

        /// <summary>
        /// Loading happens in two phases: LoadItem builds the executor from its ID alone, and
        /// FillItem later reads the rest of the tree into it. A node without an ID throws
        /// ItemLoadException.
        /// </summary>
        IExecutor IProjectResourceUser<IExecutor>.LoadItem(ManagedTreeItem item, LumosIOContext context)
        {
            if (!item.hasValue<string>("ID")) throw ItemLoadException.UnableToLoadIn("ID", "Executor", "ExecutorManager");

            var ret = new Executor(item.getValue<string>("ID"));
            return ret;
        }

        bool IProjectResourceUser<IExecutor>.FillItem(IExecutor newItem, ManagedTreeItem item, LumosIOContext context)
        {
            // Always reports success; any failure must surface as an exception from
            // loadFromManagedTree.
            newItem.loadFromManagedTree(item, context);
            return true;
        }

        void IProjectResourceUser<IExecutor>.BeforeLoad()
        {
        }

        void IProjectResourceUser<IExecutor>.AfterLoad()
        {
        }

        void IProjectResourceUser<IExecutor>.BeforeFill()
        {
        }

        void IProjectResourceUser<IExecutor>.AfterFill()
        {
        }

        void IProjectResourceUser<IExecutor>.Skip()
        {
        }

        ManagedTreeItem IProjectResourceUser<IExecutorPage>.SaveItem(IExecutorPage item, LumosIOContext context)
        {
            // Pages follow the same save scheme as executors, under a node named "ExecutorPage".
            var ret = new ManagedTreeItem("ExecutorPage");
            item.saveToManagedTree(ret, context);
            return ret;
        }

        IExecutorPage IProjectResourceUser<IExecutorPage>.LoadItem(ManagedTreeItem item, LumosIOContext context)
        {
            // Same two-phase load as for executors: a page is first created from its ID, and a
            // missing ID throws ItemLoadException.
            if (!item.hasValue<string>("ID")) throw ItemLoadException.UnableToLoadIn("ID", "ExecutorPage", "ExecutorManager");

            var ret = new ExecutorPage(item.getValue<string>("ID"));
            return ret;
        }

        bool IProjectResourceUser<IExecutorPage>.FillItem(IExecutorPage newPage, ManagedTreeItem item, LumosIOContext context)
        {
            newPage.loadFromManagedTree(item, context);
            return true;
        }

        void IProjectResourceUser<IExecutorPage>.BeforeLoad()
        {
        }

        void IProjectResourceUser<IExecutorPage>.AfterLoad()
        {
        }

        void IProjectResourceUser<IExecutorPage>.BeforeFill()
        {
        }

        void IProjectResourceUser<IExecutorPage>.AfterFill()
        {
        }

        void IProjectResourceUser<IExecutorPage>.Skip()
        {
        }

        #endregion

        #region Private Methods

        private void registerSettings()
        {
            SettingsManager settingsManager = SettingsManager.getInstance();
            // Registers three storage settings with the values false, true and 8. Only the last
            // two are read in this class, by createNewExecutorPage and createNewExecutorPageSet.
            settingsManager.registerSetting(new SettingsMetadata(
                                                                 ESettingsRegisterType.Storage, "Settings:Executor",
                                                                 DummyT._("Catch Value"), "EXECUTOR.CATCH_VALUE"), false);

            settingsManager.registerSetting(new SettingsMetadata(
                                                                 ESettingsRegisterType.Storage, "Settings:ExecutorPage",
                                                                 DummyT._("Create Initial Executors"),
                                                                 "EXECUTOR_PAGE.CREATE_INITIAL_EXECUTORS"), true);
            settingsManager.registerSetting(new SettingsMetadata(
                                                                 ESettingsRegisterType.Storage, "Settings:ExecutorPage",
                                                                 DummyT._("Number of Executors"),
                                                                 "EXECUTOR_PAGE.INITIAL_EXECUTORS_COUNT"), 8);
        }

        #region Mapping

        /// <summary>
        /// Naming lookup for "ExecutorManager" always returns this manager, whatever the path.
        /// </summary>
        private object lookupExecutorManager(string[] parts, int pointer)
        {
            return this;
        }

        /// <summary>
        /// pointer is the index of the next path segment. When it equals parts.Length, the whole
        /// GUI executor collection is returned. Otherwise the segment is taken as an executor ID
        /// and the rest is resolved by that executor; for example, with two parts and pointer 1,
        /// parts[1] is looked up and the executor continues at pointer 2. An unknown ID returns
        /// null.
        /// </summary>
        private object lookupExecutor(string[] parts, int pointer)
        {
            if (parts.Length == pointer)
                return GUIExecutors;

            IExecutor child = GetExecutorByID(parts[pointer]);
            if (child != null)
                return child.lookupExecutor(parts, pointer + 1);

            return null;
        }

        /// <summary>
        /// Resolves paths like lookupExecutor, but against executor pages.
        /// </summary>
        private object lookupExecutorPage(string[] parts, int pointer)
        {
            if (parts.Length == pointer)
                return GUIExecutorPages;

            IExecutorPage child = GetExecutorPageByID(parts[pointer]);
            if (child != null)
                return child.lookupExecutorPage(parts, pointer + 1);

            return null;
        }

        #endregion

        #region Events

        /// <summary>
        /// Recomputed over all executors on each swop change: if any executor has swop active,
        /// every executor without it is stomped with true; otherwise every executor is stomped with
        /// false.
        /// </summary>
        private void OnExecutorSwopChanged(IExecutor executor)
        {
            if (_executors.Any(e => e.SwopActive))
                _executors
                    .Where(e => !e.SwopActive)
                    .ForEach(e => e.stomp(true, true), false);
            else
                _executors
                    .ForEach(e => e.stomp(false, true), false);
        }

        private void OnExecutorAdded(IExecutor executor)
        {
            // Register
            executor.registerExecutor();
            // Each added executor reports swop changes back here so that the whole set can be
            // re-stomped.
            executor.SwopChanged += (o, e) => OnExecutorSwopChanged((IExecutor) o);

            // Messages
            if (OnExecutorChanged != null)
                OnExecutorChanged(new ExecutorChangedMessage(executor.ID, AbstractChangedMessage.EChangeType.Added));

            // Events
            if (ExecutorAdded != null)
                ExecutorAdded(this, new ExecutorEventArgs(executor));
        }

        /// <summary>
        /// Detaches the removed executor from every page before announcing the removal, so that
        /// pages hold no references to it.
        /// </summary>
        private void OnExecutorRemoved(IExecutor executor)
        {
            // Remove from ExecutorPage
            foreach (IExecutorPage executorPage in ExecutorPages) {
                if (executorPage.removeExecutor(executor))
                    log.Debug("Removed Executor {0} from Executor Page {1}, Number, {2}, Name: {3}", executor.ID,
                              executorPage.ID, executorPage.PageNumber, executorPage.Name);
            }

            // Messages
            if (OnExecutorChanged != null)
                OnExecutorChanged(new ExecutorChangedMessage(executor.ID, AbstractChangedMessage.EChangeType.Removed));

            // Events
            if (ExecutorRemoved != null)
                ExecutorRemoved(this, new ExecutorEventArgs(executor));
        }

        /// <summary>
        /// Sends the change message first, then raises the ExecutorPageAdded event.
        /// </summary>
        private void OnExecutorPageAdded(IExecutorPage executorPage)
        {
            // Messages
            if (OnExecutorPageChanged != null)
                OnExecutorPageChanged(new ExecutorPageChangedMessage(executorPage.ID,
                                                                     AbstractChangedMessage.EChangeType.Added));

            // Events
            if (ExecutorPageAdded != null)
                ExecutorPageAdded(this, new ExecutorPageEventArgs(executorPage));
        }

        /// <summary>
        /// Drops the departed session's selection history so the map keeps entries only for
        /// registered sessions.
        /// </summary>
        private void ExecutorManager_SessionDeregistered(object sender, SessionEventArgs e)
        {
            lock (selectedExecutorPage)
            {
                selectedExecutorPage.Remove(e.Session.Name);
            }
        }

        /// <summary>
        /// A message is sent only for sessions where the removed page was the current selection at
        /// index 0. For example, [P2,P5] losing P2 reports a change and P5 becomes current, while
        /// losing P5 is silent and P2 stays selected.
        /// </summary>
        private void OnExecutorPageRemoved(IExecutorPage executorPage)
        {
            // Remove from all user settings
            List<SelectedExecutorPageChangeMessage> changeMessages =
                new List<SelectedExecutorPageChangeMessage>();

            // Messages are collected under the locks and sent only after the locks are released,
            // so handlers that call back into selection methods do not run while the map is
            // locked.
            lock (selectedExecutorPage) {
                foreach (KeyValuePair<string, List<IExecutorPage>> pair in selectedExecutorPage) {
                    List<IExecutorPage> pages = pair.Value;
                    lock (pages) {
                        int index = pages.IndexOf(executorPage);
                        if (index < 0) continue;

                        bool wasSelected = pages.Remove(executorPage) && index == 0;
                        if (wasSelected)
                            changeMessages.Add(new SelectedExecutorPageChangeMessage(pair.Key,
                                                                                     ((IGUIExecutorPage) executorPage).ID,
                                                                                     AbstractChangedMessage.
                                                                                         EChangeType.Removed));
                    }
                }
            }

            // Sessions with no remaining entries fall back to the first page in
            // getSelectedExecutorPage.
            changeMessages.ForEach(OnSelectedExecutorPageChanged);

            // Messages
            if (OnExecutorPageChanged != null)
                OnExecutorPageChanged(new ExecutorPageChangedMessage(((IGUIExecutorPage) executorPage).ID,
                                                                     AbstractChangedMessage.EChangeType.Removed));

            // Events
            if (ExecutorPageRemoved != null)
                ExecutorPageRemoved(this, new ExecutorPageEventArgs(executorPage));
        }

        private void OnSelectedExecutorPageChanged(SelectedExecutorPageChangeMessage m)
        {
            // Messages
            if (SelectedExecutorPageChanged != null)
                SelectedExecutorPageChanged(m);
        }

        #endregion

        #region ILumosProjectManager

        ELoadTime ILumosProjectManager.LoadTime
        {
            // Loaded in the AFTER_CONTAINERS phase.
            get { return ELoadTime.AFTER_CONTAINERS; }
        }

        bool ILumosProjectManager.Dirty
        {
            // Always false; this manager never reports unsaved changes to the project.
            get { return false; }
        }

        /// <summary>
        /// Selections refer to the closing project's pages, so every list is emptied and then the
        /// map itself is cleared.
        /// </summary>
        void ILumosProjectManager.closeProject(LumosIOContext context)
        {
            lock (selectedExecutorPage)
            {
                foreach (List<IExecutorPage> pages in selectedExecutorPage.Values) {
                    pages.Clear();
                }
                selectedExecutorPage.Clear();
            }
        }

        /// <summary>
        /// Numbers are checked only after loading, because saved data can hold zero or repeated
        /// numbers.
        /// </summary>
        void ILumosProjectManager.loadProject(LumosIOContext context, ELoadTime time)
        {
            validateExecutorNumbers();
            validatePageNumbers();
        }

        void ILumosProjectManager.saveProject(LumosIOContext context)
        {
        }

        /// <summary>
        /// Zero counts as unassigned. Each executor numbered zero, and each executor whose number
        /// is repeated, gets a fresh number above the current maximum. For example, numbers {0, 2,
        /// 5} make max 5, and the executor numbered zero becomes 6.
        /// </summary>
        private void validateExecutorNumbers()
        {
            lock (_executors)
            {
                log.Debug("Validating Executor Numbers");
                uint max = 0;
                if (_executors.Any()) max = _executors.Select(e => e.ExecutorNumber).Max();

                _executors
                    .Where(e => e.ExecutorNumber == 0)
                    .ForEach(e => {
                                     e.ExecutorNumber = ++max;
                                     log.Debug("Changing unassigned Number of Executor {0} to {1}", e.ID, max);
                                 }, false);

                // used is a deferred query, so it reads the executors' numbers when each count
                // runs, not when it is declared.
                IEnumerable<uint> used = _executors.Select(e => e.ExecutorNumber);
                _executors
                    .Where(e => used.Count(c => e.ExecutorNumber == c) > 1)
                    .ForEach(e => {
                                     log.Debug("Changing Number of Executor {0} from {1} to {2}, because of duplication",
                                               e.ID,
                                               e.ExecutorNumber, ++max);
                                     e.ExecutorNumber = max;
                                 }, false);
            }
        }

        /// <summary>
        /// Applies the same zero and duplicate renumbering to pages; for example, page numbers {1,
        /// 1, 3} start from max 3 and repeated ones move to 4 and above.
        /// </summary>
        private void validatePageNumbers()
        {
            lock (_executorPages)
            {
                log.Debug("Validating Executor Page Number");
                uint max = 0;
                if (_executorPages.Any()) max = _executorPages.Select(p => p.PageNumber).Max();

                _executorPages
                    .Where(p => p.PageNumber == 0)
                    .ForEach(p => {
                                     p.PageNumber = ++max;
                                     log.Debug("Changing unassigned Number of Executor Page {0} to {1}", p.ID, max);
                                 }, false);

                // Like the executor version, this query reads page numbers at the time each count
                // is evaluated.
                IEnumerable<uint> used = _executorPages.Select(p => p.PageNumber);
                _executorPages
                    .Where(p => used.Count(c => p.PageNumber == c) > 1)
                    .ForEach(p => {
                                     log.Debug(
                                               "Changing Number of Executor Page {0} from {1} to {2}, because of duplication",
                                               p.ID, p.PageNumber, ++max);
                                     p.PageNumber = max;
                                 }, false);
            }
        }

        #endregion

        #endregion
    }
}
