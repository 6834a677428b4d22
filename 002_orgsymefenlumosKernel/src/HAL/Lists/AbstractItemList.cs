using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using LumosLIB.Kernel;
using LumosLIB.Tools;
using org.symefen.lumos.Kernel.PropertyType;
using org.symefen.lumos.Kernel.Project;
using org.symefen.lumos.Kernel.Resource;

namespace org.symefen.lumos.Kernel.HAL.Lists
{
    /// <summary>
    /// Base class for ItemList. You can add Items to this ItemList and can select one of those in a GUI.
    /// This Class handles the saving and loading of Items. You have to implement the private methods <see cref="AbstractItemList{T}.SaveItem"/> and
    /// <see cref="AbstractItemList{T}.LoadItem"/> to save the Item into a ManagedTreeItem or load it from a ManagedTreeItem.
    /// Every new Xml File you add also has to be registered in the <see cref="NamingManager"/>. There you also have to give a translation key
    /// for the XML Type. The WPL Type Id (like rgc for RGBColorList) has to be registered in the <see cref="ListManager"/>.
    /// </summary>
    /// <typeparam name="T">The Type of the Items inside the list, must be inside the org.symefen.lumos.Kernel.PropertyType namespace
    /// and implement the interface <see cref="IEnumObject"/></typeparam>
    public abstract class AbstractItemList<T> : LumosRemoteObject, IItemList, ILumosSaveable, IProjectItem, IGUIItemList where T : class, IEnumObject
    {
        /// <summary>
        /// Identification of the ItemList
        /// </summary>
        private readonly String id;

        /// <summary>
        /// Type of the list
        /// </summary>
        private readonly string _listType;

        /// <summary>
        /// Name of the list
        /// </summary>
        private string name;

        /// <summary>
        /// If the List is a default list (ID generated from wpl version and type name) or a user list
        /// </summary>
        private readonly WriteOnce<bool> _isDefault = new WriteOnce<bool>("IsDefault");

        /// <summary>
        /// Reference to a list which holds all Items inside this list
        /// </summary>
        private readonly List<T> items = new List<T>();

        /// <summary>
        /// Handles all users of this list. If the List has no user the list is not read only.
        /// The ID of the user is registered. This thread save Hashset should only hold some elements per list.
        /// </summary>
        private readonly HashSet<string> users = new HashSet<string>();

        /// <param name="id">ID of the list</param>
        /// <param name="listType">Type of the list</param>
        protected AbstractItemList(String id, String listType)
        {
            this.id = id;
            _listType = listType;
        }

        /// <summary>
        /// If the List is a default list (ID generated from wpl version and type name) or a user list
        /// </summary>
        public bool IsDefault
        {
            // WriteOnce is expected to allow only a single assignment; makeDefault and loading are
            // the only places that set it.
            get { return _isDefault; }
            private set { _isDefault.Value = value; }
        }

        /// <summary>
        /// Type of the items inside the list
        /// </summary>
        public Type ItemType => typeof(T);

        /// <summary>
        /// Identification of the ItemList
        /// </summary>
        public String ID => id;

        /// <summary>
        /// Type of the list
        /// </summary>
        public string ListType => _listType;

        /// <summary>
        /// If somebody is using this list (has added his user id)
        /// </summary>
        public bool Readonly
        {
            get
            {
                lock (users)
                {
                    // The list counts as read-only while at least one user ID is registered.
                    // Because users is a set, adding the same ID twice still needs only one
                    // removeUser.
                    return users.Count > 0;
                }
            }
        }

        /// <summary>
        /// Name of the list, if this list is not a default list this method has no use
        /// </summary>
        public String Name
        {
            get { return name; }
            // Renaming a default list is ignored without any error.
            set { if (!IsDefault) name = value; }
        }

        /// <summary>
        /// Return a readonly list of all items
        /// </summary>
        public ReadOnlyCollection<IEnumObject> Items
        {
            get
            {
                lock (items)
                {
                    // A snapshot copy is returned, so callers can enumerate it while other threads
                    // change the list.
                    return items.Cast<IEnumObject>().ToList().AsReadOnly();
                }
            }
        }

        /// <summary>
        /// Return the number of all Items in this list
        /// </summary>
        public int ItemsCount
        {
            get
            {
                lock (items)
                {
                    return items.Count;
                }
            }
        }

        /// <summary>
        /// Possible Items for a selection in the gui. if the returned list is empty the selection is
        /// switched off. Default this returns an empty list.
        /// </summary>
        public virtual ReadOnlyCollection<IEnumObject> PossibleItems
        {
            // An empty result turns off the GUI selection; GoboItemList overrides this property.
            get { return new List<IEnumObject>().AsReadOnly(); }
        }

        /// <summary>
        /// Is Called if a (default) list doesn't exist or the wpl version doesn't match the list version.
        /// This method should delete all items inside this list and add the default items to it
        /// </summary>
        public void makeDefault()
        {
            // IsDefault is set first so that makeDefaultInternal and any Name change made during
            // it see a default list. This does not clear existing items.
            IsDefault = true;
            makeDefaultInternal();
        }

        /// <summary>
        /// Moves an item inside the list and triggers the @see ItemMoved event
        /// </summary>
        /// <param name="fromPos">Actual position of the item</param>
        /// <param name="newPosition">new position of the item</param>
        public void moveObject(int fromPos, int newPosition)
        {
            lock (items)
            {
                if (fromPos < 0 || fromPos >= items.Count)
                    return;
                // The target index is clamped to 0..Count-1 rather than rejected; after RemoveAt,
                // that is the end position, so moving to 99 in a 5-item list puts the item last.
                newPosition = LumosTools.Limit(newPosition, 0, items.Count - 1);
                if (newPosition == fromPos)
                    return;
                T o = items[fromPos];
                items.RemoveAt(fromPos);
                items.Insert(newPosition, o);
                // The event is raised while the items lock is held, so handlers run under that
                // lock.
                OnItemMoved(new ListChangedEventArgs(o, newPosition, fromPos));
            }
        }

        /// <summary>
        /// Adds an item of <see cref="IEnumObject"/> to the end of the list and triggers <see cref="ItemAdded"/>.
        /// </summary>
        /// <param name="obj">item to Add, must match the Type T</param>
        /// <exception cref="System.ArgumentNullException">If obj is null</exception>
        /// <exception cref="System.InvalidOperationException">If the Type of obj doesn't match with T</exception>
        public void addObject(IEnumObject obj)
        {
            if (obj == null)
                throw new ArgumentNullException(nameof(obj));
            lock (items)
            {
                // A wrong type is rejected while the lock is held, and in that case no event is
                // raised.
                if (obj is T)
                {
                    items.Add((T) obj);
                    // Count-1 is the index of the newly appended item.
                    OnItemAdded(new ListChangedEventArgs((T) obj, items.Count-1));
                }
                else throw new InvalidOperationException("obj is of wrong Type " + obj.GetType() + ". Has to be " + typeof(T));
            }
        }

        /// <summary>
        /// Remove an Item from the List triggers <see cref="ItemRemoved"/>
        /// </summary>
        /// <param name="fromPos">Position of the item to remove</param>
        public void removeObjectAt(int fromPos)
        {
            lock (items)
            {
                // Indexes out of range are ignored without any error.
                if (fromPos >= 0 && fromPos < items.Count)
                {
                    T o = items[fromPos];
                    items.RemoveAt(fromPos);
                    OnItemRemoved(new ListChangedEventArgs(o, fromPos));
                }
            }
        }

        /// <summary>
        /// Add a User to the List, if a list has a user it cannot be changed (read only)
        /// </summary>
        /// <param name="userId">ID of the user</param>
        public void addUser(string userId)
        {
            lock (users)
            {
                users.Add(userId);
            }
        }

        /// <summary>
        /// Remove a user from the List
        /// </summary>
        /// <param name="userId">ID of the user</param>
        public void removeUser(string userId)
        {
            lock (users)
            {
                users.Remove(userId);
            }
        }

        /// <summary>
        /// Clone a list. This good for creating a new user list to be edited, where a readonly original
        /// list is used by somebody else. (Look at ListManager.getEditableList)
        /// </summary>
        /// <returns>Return a cloned list with a new ID</returns>
        public IItemList clone()
        {
            // The clone gets a new ID from cloneInternal, and its IsDefault stays unset, so its
            // Name can be edited.
            IItemList list = cloneInternal();
            list.Name = Name;
            lock (items)
            {
                foreach (T origItem in items)
                {
                    T newItem = cloneItemInternal(origItem);
                    // Items go through addObject on the new list, so its ItemAdded events fire and
                    // it starts out Dirty.
                    list.addObject(newItem);
                }
            }
            return list;
        }
        
        /// <summary>
        /// Return a lists of all ProjectReferences. Look at <see cref="IProjectItem"/>
        /// </summary>
        public virtual IEnumerable<ResourceReference> ProjectReferences
        {
            get { return Enumerable.Empty<ResourceReference>(); }
        }

        #region Internal save/load/clone methods, not callable from outside (may give unwanted/unstable behavior)

        /// <summary>
        /// Triggers the ItemAdded event
        /// </summary>
        /// <param name="args">EventArg</param>
        protected virtual void OnItemAdded(ListChangedEventArgs args)
        {
            Dirty = true;
            ItemAdded?.Invoke(this, args);
        }

        /// <summary>
        /// Triggers the ItemRemove event
        /// </summary>
        /// <param name="args">EventArg</param>
        protected virtual void OnItemRemoved(ListChangedEventArgs args)
        {
            Dirty = true;
            ItemRemoved?.Invoke(this, args);
        }

        /// <summary>
        /// Triggers the ItemMoved event
        /// </summary>
        /// <param name="args">EventArg</param>
        protected virtual void OnItemMoved(ListChangedEventArgs args)
        {
            Dirty = true;
            ItemMoved?.Invoke(this, args);
        }

        /// <summary>
        /// Event is triggered when an Item was added to the List
        /// </summary>
        public event EventHandler<ListChangedEventArgs> ItemAdded;

        /// <summary>
        /// Event is triggered when an Item was removed from the List
        /// </summary>
        public event EventHandler<ListChangedEventArgs> ItemRemoved;

        /// <summary>
        /// Event is triggered when an Item was moved in the List
        /// </summary>
        public event EventHandler<ListChangedEventArgs> ItemMoved;

        /// <summary>
        /// If the list was changed since it was last saved or loaded
        /// </summary>
        public bool Dirty { get; private set; }

        /// <summary>
        /// Saves the list and all its items into the given ManagedTreeItem
        /// </summary>
        /// <param name="item">ManagedTreeItem to save into</param>
        /// <param name="context">IO context</param>
        public void saveToManagedTree(ManagedTreeItem item, LumosIOContext context)
        {
            item.setValue("ID", ID);
            item.setValue("Name", Name);
            // The saved ID is not read back by loadFromManagedTree; the list keeps the ID it was
            // constructed with.
            item.setValue("IsDefault", IsDefault);
            // Items is a snapshot copy, so the lock is not held while SaveItem runs.
            foreach (IEnumObject enumObject in Items)
            {
                T listItem = (T) enumObject;
                ManagedTreeItem child = SaveItem(listItem);
                // Items for which SaveItem returns null are left out of the saved tree.
                if (child != null)
                    item.AddChild(child);
            }
            if (context.ResetDirty)
                Dirty = false;
        }

        /// <summary>
        /// Loads the list and all its items from the given ManagedTreeItem
        /// </summary>
        /// <param name="item">ManagedTreeItem to load from</param>
        /// <param name="context">IO context</param>
        public void loadFromManagedTree(ManagedTreeItem item, LumosIOContext context)
        {
            if (item.hasValue<string>("Name"))
                Name = item.getValue<string>("Name");
            // Only a true value is applied, so a stored false never tries to write the write-once
            // flag.
            if (item.hasValue<bool>("IsDefault") && item.getValue<bool>("IsDefault"))
                IsDefault = true;
            foreach (ManagedTreeItem child in item.Children)
            {
                // Loaded items are appended to any items already in the list; the list is not
                // cleared first.
                T listItem = LoadItem(child);
                if (listItem != null)
                    addObject(listItem);
            }
            // addObject marked the list Dirty during the load, so it is reset here if the context
            // asks for it.
            if (context.ResetDirty)
                Dirty = false;
        }

        #endregion

        #region Subclasses methods, must be implemented by them! You always need this methods

        /// <summary>
        /// Subclasses need to implement this method. Create a new default of the List. This can be an empty new list implementation or
        /// filled with some items. This method is called after <see cref="IsDefault"/> is set.
        /// </summary>
        protected abstract void makeDefaultInternal();

        /// <summary>
        /// Create a new empty instance of the List
        /// </summary>
        /// <returns>return an empty instance of the list this method is called from.</returns>
        protected abstract IItemList cloneInternal();

        /// <summary>
        /// Clone the given item inside the List
        /// </summary>
        /// <param name="org">Item to clone</param>
        /// <example>
        /// <code>
        /// protected override Color cloneItemInternal(Color org) {
        ///     return org;
        /// }
        /// </code>
        /// </example>
        /// <returns>The cloned item</returns>
        protected abstract T cloneItemInternal(T org);

        /// <summary>
        /// Here should the item be saved into a ManagedTreeItem
        /// </summary>
        /// <param name="item">Item to save</param>
        /// <example>
        /// <code>
        /// ManagedTreeItem colorItem = new ManagedTreeItem("ListColor");
        /// colorItem.setValue("Color", item.Color);
        /// colorItem.setValue("Caption", item.Caption);
        /// return colorItem;
        /// </code>
        /// </example>
        /// <returns>null if the item cannot be stored, else the ManagedTreeItem</returns>
        protected abstract ManagedTreeItem SaveItem(T item);

        /// <summary>
        /// Here the Item should be checked and loaded from a ManagedTreeItem
        /// </summary>
        /// <param name="item">ManagedTreeItem to look at</param>
        /// <example>
        /// <code>
        /// if(!t.Name.Equals("ListColor")) //check if this is the right ManagedTreeItem
        ///     return null;
        /// if(!t.hasValue&lt;Color&gt;("Color"))
        ///     throw ItemLoadException.UnableToLoadIn("Color", "Item", "ColorItemList");
        /// if(!t.hasValue&lt;string&gt;("Caption"))
        ///     throw ItemLoadException.UnableToLoadIn("Caption", "Item", "ColorItemList");
        /// Color result = Color.FromColor(t.getValue&lt;Color&gt;("Color"));
        /// result.Caption = t.getValue&lt;string&gt;("Caption");
        /// return result;
        /// </code>
        /// </example>
        /// <returns>The Item made from the ManagedTreeItem or null</returns>
        /// <exception cref="ItemLoadException">should be thrown, if an required value inside the ManagedTreeItem doesn't exist</exception>
        protected abstract T LoadItem(ManagedTreeItem item);

        #endregion
    }
}
