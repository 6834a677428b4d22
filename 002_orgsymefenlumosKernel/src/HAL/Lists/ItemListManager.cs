/*
 * Keeps the project's item lists in a singleton and routes their creation, loading and saving
 * through registered list factories. IManager.initialize must run first: it registers the naming
 * lookups, the message producer and the kernel factory, and then obtains the project resource that
 * holds the lists. A factory is found by scanning for a registration key that contains the type.
 * Every add or remove sends an ItemListChanged message. Access to the lists and to the factory map
 * is serialized by locking each collection, and the methods nest these locks because C# locks are
 * reentrant.
 */
using System;
using org.symefen.lumos.Kernel.Exceptions;
using org.symefen.lumos.Kernel.HAL.Lists.Factory;
using org.symefen.lumos.Kernel.Messaging;
using org.symefen.lumos.Kernel.Messaging.Message;
using org.symefen.lumos.Kernel.Messaging.Producer;
using org.symefen.lumos.Kernel.Naming;
using org.symefen.lumos.Kernel.Project;
using org.symefen.lumos.Kernel.Resource;
using org.symefen.lumos.Kernel.Run;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using LumosLIB.Tools;

namespace org.symefen.lumos.Kernel.HAL.Lists
{
    //Verantwortlich für ItemListen
    public class ItemListManager : AbstractManagerAndService, ILumosProjectManager, IProjectResourceUser<IItemList>, IMessageProducer
    {
        //Singleton
        private static readonly ItemListManager instance = new ItemListManager();
        /// <summary>
        /// Null until IManager.initialize assigns it from the ProjectManager; ItemLists returns an
        /// empty collection in that case.
        /// </summary>
        private IProjectResource<IItemList> lists;

        //Enthält alle List-Factories
        private readonly Dictionary<ReadOnlyCollection<string>, IItemListFactory> listFactorys = new Dictionary<ReadOnlyCollection<string>, IItemListFactory>();

        private ItemListManager()
        {
        }

        public static ItemListManager getInstance()
        {
            return instance;
        }

        public ReadOnlyCollection<IItemList> ItemLists
        {
            get
            {
                if (lists == null) return new List<IItemList>().AsReadOnly();
                lock (lists)
                {
                    // The items are copied into a new list under the lock, so callers enumerate a
                    // snapshot that later adds or removes do not touch.
                    return lists.Items.ToList().AsReadOnly();
                }
            }
        }


        //Gibt alle verfügbaren ItemLists zurück
        public ReadOnlyCollection<ItemListMetadata> AvailableItemLists
        {
            get
            {
                lock (listFactorys)
                {
                    // Flattens the metadata of every registered factory; with only the kernel
                    // factory registered this yields the color and gobo entries.
                    return listFactorys.Values.SelectMany(c => c.AvailableLists).ToList().AsReadOnly();
                }
            }
        }

        //Gibt die Default-Liste die dem Type entspricht zurück.
        //Existiert keine Default-Liste wird sie erstellt
        public IItemList GetOrCreateDefaultItemList(String type)
        {
            // Returns null when no registered factory advertises the type, and nothing is created.
            ItemListMetadata meta = AvailableItemLists.FirstOrDefault(c => c.Type.Equals(type));
            if (meta == null) return null;
            return GetOrCreateDefaultItemList(meta);
        }

        //Gibt die Default-Liste die dem Type entspricht zurück.
        //Existiert keine Default-Liste wird sie erstellt
        public IItemList GetOrCreateDefaultItemList(ItemListMetadata meta)
        {
            if (meta == null) throw new ArgumentNullException("meta");
            lock (lists)
            {
                // A new default is created only when no list is both marked default and of this
                // type.
                IItemList list = lists.FirstOrDefault(c => c.IsDefault && c.ListType.Equals(meta.Type));
                if (list == null)
                {
                    // createNewItemList already adds the list and sends the ADD message under a
                    // nested lock on lists; its generated name is then replaced, e.g. type X
                    // becomes "Default X".
                    list = createNewItemList(meta);
                    if (list != null)
                    {
                        list.Name = "Default " + meta.Type;
                        list.makeDefault();
                    }
                }
                return list;
            }
        }

        public IItemList GetItemListByID(String listId)
        {
            lock (lists)
            {
                // IDs are matched with exact string equality; the result is null if none matches.
                return lists.FirstOrDefault(c => c.ID.Equals(listId));
            }
        }

        public void registerListUser(String listId, String userId)
        {
            IItemList list = GetItemListByID(listId);
            // Unknown IDs are ignored without error, as in deregisterListUser.
            if (list != null) list.addUser(userId);
        }

        public void deregisterListUser(String listId, String userId)
        {
            IItemList list = GetItemListByID(listId);
            if (list != null) list.removeUser(userId);
        }

        public void registerItemListFactory(IItemListFactory factory)
        {
            lock (listFactorys)
            {
                // The key is the list of types the factory reports at registration time. The
                // dictionary compares these collections by reference, so lookups scan the keys
                // with Contains instead of indexing. Example: the kernel factory registers [color,
                // gobo]; a later factory that also lists the gobo type throws
                // AlreadyRegisteredException.
                ReadOnlyCollection<string> key =
                    factory.AvailableLists.Select(c => c.Type).ToList().AsReadOnly();
                foreach (var s in key)
                {
                    if (listFactorys.Keys.Any(c => c.Contains(s)))
                        throw new AlreadyRegisteredException("A Factory for this Type is already registered: " + s);
                }
                // This is reached only after every type passed the check, so a rejected factory
                // leaves the map unchanged.
                listFactorys[key] = factory;
            }
        }

        //Erstellt eine neue ItemList
        public IItemList createNewItemList(ItemListMetadata meta)
        {
            lock (lists)
            {
                // When no factory claims the type, null is returned and no list is added.
                IItemListFactory listFactory = getFactoryByTypename(meta.Type);
                if (listFactory != null)
                {
                    IItemList itemList = listFactory.createNewInstance(meta);

                    // The name comes from LumosTools.NextName, given the existing names and a base
                    // of "New " plus the type; it is set before the add, so the list's own name is
                    // not among those passed in.
                    itemList.Name = LumosTools.NextName(lists.Select(c => c.Name), "New " + meta.Type);

                    lists.Add(itemList);

                    // Listeners are notified while the lock on lists is still held.
                    OnItemListChanged(new ItemListChangedMessage(itemList.ID, ItemListChangedMessage.EChangeType.ADD));

                    return itemList;
                }
                else return null;
            }
        }

        public IItemList cloneItemList(String itemListId)
        {
            lock (lists)
            {
                IItemList oldItemList = GetItemListByID(itemListId);
                if (oldItemList == null) return null;
                IItemList copiedList = oldItemList.clone();
                // For example, cloning "Default X" yields a list named "Copy of Default X".
                copiedList.Name = "Copy of " + oldItemList.Name;
                lists.Add(copiedList);
                OnItemListChanged(new ItemListChangedMessage(copiedList.ID,
                    ItemListChangedMessage.EChangeType.ADD));
                return copiedList;
            }
        }

        //Löscht eine ItemList gibt true Bei Erfolg zurück
        public Boolean deleteItemList(String itemListId)
        {
            lock (lists)
            {
                IItemList itemList = GetItemListByID(itemListId);
                if (itemList != null)
                {
                    // Remove returns a nullable result, and null is reported as false; the REMOVE
                    // message is sent whatever Remove returned.
                    var b = lists.Remove(itemList);
                    OnItemListChanged(new ItemListChangedMessage(itemListId,
                        ItemListChangedMessage.EChangeType.REMOVE));
                    return b ?? false;
                }
                return false;
            }
        }

        private IItemListFactory getFactoryByTypename(string typename)
        {
            lock (listFactorys)
            {
                // When no key matches, FirstOrDefault yields a default pair whose Value is null,
                // so callers get null. Because registration rejects overlapping types, at most one
                // key can contain a given type.
                IItemListFactory result =
                    listFactorys.FirstOrDefault(c => c.Key.Contains(typename))
                        .Value;
                return result;
            }
        }

        private object lookupItemListManager(string[] parts, int pointer)
        {
            // Lookup for "ItemListManager": with no further parts it resolves to the manager
            // itself, with "AvailableItemLists" (ignoring case) to the metadata list, and
            // otherwise to null.
            if (parts.Length == pointer) return this;
            if (LumosTools.EqualsIgnoreCase(parts[pointer], "AvailableItemLists", true))
                return AvailableItemLists;
            return null;
        }

        private object lookupItemList(string[] parts, int pointer)
        {
            // With no further parts, every list is returned as IGUIItemList. A "name" part
            // followed by a non-empty part matches that name ignoring case. Any other part is
            // taken as an ID, so "name" with nothing after it is looked up as an ID.
            if (parts.Length == pointer) return ItemLists.Cast<IGUIItemList>().ToList().AsReadOnly();
            if (LumosTools.EqualsIgnoreCase(parts[pointer], "name", true))
            {
                string name = parts.ElementAtOrDefault(pointer + 1);
                if (!String.IsNullOrEmpty(name))
                    return ItemLists.FirstOrDefault(c => LumosTools.EqualsIgnoreCase(c.Name, name, true));
            }
            return ItemLists.FirstOrDefault(c => c.ID.Equals(parts[pointer]));
        }

        private void OnItemListChanged(IMessage message)
        {
            // The message is raised only when a handler is subscribed; otherwise it is dropped.
            if (ItemListChanged != null) ItemListChanged(message);
        }

        #region IManager Members

        /// <summary>
        /// lists stays null until the project resource is registered near the end of this method,
        /// and initializeManager runs only after all registrations.
        /// </summary>
        void IManager.initialize()
        {
            //Namings zur NamingManager hinzufügen
            NamingManager.getInstance().registerMapping("ItemListManager", lookupItemListManager);
            NamingManager.getInstance().registerMapping("ItemList", lookupItemList);

            //Deklariert das der ItemListManager Producer von Messages ist.
            MessageManager.getInstance().registerMessageProducer(this);

            //Registriert die KernelItemListFactory
            registerItemListFactory(new KernelItemListFactory());

            //Registriert sich zum Speichern der ItemLists
            lists = ProjectManager.getInstance().registerProjectResource("ItemList.xml", "ItemLists", this,
                "ItemLists");

            initializeManager();
        }

        void IManager.shutdown()
        {
            // A NotRegisteredException from deregistering the producer is ignored, so the naming
            // mappings below are still removed.
            shutdownManager();
            //Kennzeichnet das der ItemManager keine Nachrichten mehr Produziert
            try
            {
                MessageManager.getInstance().deregisterMessageProducer(this);
            }
            catch (NotRegisteredException)
            {
            }

            //Entfernt Namings
            NamingManager.getInstance().deregisterMapping("ItemListManager");
            NamingManager.getInstance().deregisterMapping("ItemList");
        }

        /// <summary>
        /// Lists the managers this one relies on; initialize calls into NamingManager,
        /// MessageManager and ProjectManager.
        /// </summary>
        ReadOnlyCollection<Type> IManager.ManagerDependencies
        {
            get
            {
                List<Type> ret;
                ret = new List<Type>
                {
                    typeof(NamingManager),
                    typeof(ResourceManager),
                    typeof(ProjectManager),
                    typeof(MessageManager)
                };
                return ret.AsReadOnly();
            }
        }

        #endregion

        #region IProjectResourceUser<IItemList> Members

        ManagedTreeItem IProjectResourceUser<IItemList>.SaveItem(IItemList item, LumosIOContext context)
        {
            // The node is named after ListType, and LoadItem and the factory read that name back
            // as the type when rebuilding the list.
            var result = new ManagedTreeItem(item.ListType);
            ((ILumosSaveable) item).saveToManagedTree(result, context);
            return result;
        }

        IItemList IProjectResourceUser<IItemList>.LoadItem(ManagedTreeItem item, LumosIOContext context)
        {
            //Wann immer die Liste von Listfactorys verändert wird muss lock(listFactorys) verwendet werden! (dies gilt auch für lock(listFacotrys.Keys))
            lock (listFactorys)
            {
                // When no factory claims the node's type name, LoadItem returns null instead of
                // throwing.
                IItemListFactory classFactory = getFactoryByTypename(item.Name);
                if (classFactory != null)
                {
                    IItemList itemList = classFactory.createSavedInstance(item, context);
                    return itemList;
                }
            }
            return null;
        }

        Boolean IProjectResourceUser<IItemList>.FillItem(IItemList newItem, ManagedTreeItem item, LumosIOContext context)
        {
            // Returns false for every item without touching newItem.
            return false;
        }

        void IProjectResourceUser<IItemList>.BeforeLoad()
        {
        }

        void IProjectResourceUser<IItemList>.AfterLoad()
        {
        }

        void IProjectResourceUser<IItemList>.BeforeFill()
        {
        }

        void IProjectResourceUser<IItemList>.AfterFill()
        {
        }

        void IProjectResourceUser<IItemList>.Skip()
        {
        }

        #endregion

        #region IMessageProducer Members

        public String ProducerID
        {
            get { return "ItemListManager"; }
        }

        public event LumosMessageEvent ItemListChanged;

        #endregion

        #region ILumosProjectManager Members

        ELoadTime ILumosProjectManager.LoadTime
        {
            get { return ELoadTime.AFTER_CONTAINERS; }
        }

        bool ILumosProjectManager.Dirty
        {
            get { return false; }
        }

        void ILumosProjectManager.closeProject(LumosIOContext context)
        {
        }

        void ILumosProjectManager.loadProject(LumosIOContext context, ELoadTime time)
        {
        }

        void ILumosProjectManager.saveProject(LumosIOContext context)
        {
            // On save, gathers every list's ProjectReferences, treating null as none, and adds
            // each one to the context; the lists themselves are written through the project
            // resource via SaveItem.
            LumosTools.ForEach(ItemLists.SelectMany(c => LumosTools.NullToEmpty(c.ProjectReferences)), c => context.AddResourceReference(c));
        }

        #endregion
    }
}
