/*
 * Lets one filter slot carry a set of attachables of a single type T and present them as a
 * collection of IPropertyAttachable. The item list and a per-item SubPropertyContext map are kept
 * together, and every access to either locks the list. The adapter passes its timestamp, using
 * context and property context on to its items; an item that has its own sub-property context
 * keeps it instead of the shared property context. Saving writes one "Adaptered" child per item
 * and reports the adapter dirty when it or any item is dirty; loading rebuilds the items in the
 * saved order.
 */
using LumosLIB.Kernel;
using LumosLIB.Kernel.Log;
using LumosLIB.Tools;

using org.symefen.lumos.Kernel.DeviceProperties.Base;
using org.symefen.lumos.Kernel.PropertyValue.Filter;
using org.symefen.lumos.Kernel.Resource;
using org.symefen.lumos.Kernel.Scene;

using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;

namespace org.symefen.lumos.Kernel.PropertyValue.Attachable.Adapter
{
    /// <summary>
    /// The generic constraint lets items be cast with `as T` throughout. Input of any other type is
    /// rejected or ignored rather than thrown on, except while loading.
    /// </summary>
    public abstract class AbstractFilterAdapter<T> : AbstractFilter, IPropertyValueFilterAdapter, ICollection<IPropertyAttachable> where T : class, IPropertyAttachable, ILumosSaveable 
    {
        public static readonly String ADAPTER_TYPE_NAME = "Adapter";

        /// <summary>
        /// Holds the adapted items in insertion order, without duplicates. It is also the lock
        /// object guarding both this list and the sub-property context map.
        /// </summary>
        private readonly List<T> adaptered = new List<T>();
        /// <summary>
        /// Maps an item to its own sub-property context. An entry exists only while the item is in
        /// the list; RemoveAdaptable deletes it together with the item.
        /// </summary>
        private readonly Dictionary<T, SubPropertyContext> _subPropertyContext = new Dictionary<T, SubPropertyContext>();

        /// <summary>
        /// Only the adapter's own change flag. The items' dirty state is combined with it in the
        /// Dirty getter.
        /// </summary>
        private Boolean _dirty = false;

        /// <summary>
        /// Creates a generic adapter. Should be derived by more specific adapters, for example one that adpapters any IPropertyValueEffect (IEffect interface).
        /// </summary>
        protected AbstractFilterAdapter(String id) : base(id, null) {

        }

        public sealed override String Type {
            get { return ADAPTER_TYPE_NAME; }
        }

        // Don't use 'virtual' here, because virtual is always implemented as virtual method call - and because of this the performance 
        // get to bad for the most uses of the Dirty property! e.g in the SceneGenerator.getAsStored method!

        public sealed override Boolean Dirty {
            get {
                Boolean local;
                // When the adapter's own flag is set, the items are not scanned. Otherwise the
                // adapter reports dirty if any item is dirty.
                if(this._dirty)
                    local = true;
                else{
                    lock(this.adaptered)
                        local = this.adaptered.Any(c => c.Dirty);
                }
                return local;
            }
            // Writes only the adapter's own flag. Setting false after a save still leaves Dirty
            // true while any item reports dirty.
            protected set { 
                this._dirty = value;
            }
        }

        /// <summary>
        /// All() over an empty adapter yields true. The setter pushes the tag down to every item in
        /// a snapshot taken from the enumerator.
        /// </summary>
        public sealed override Boolean SavedTag {
            get { return this.All(c => c.SavedTag); }
            set {
                foreach(var cAdapterd in this)
                    cAdapterd.SavedTag = value;
            }
        }

        /// <summary>
        /// If you need the effects in an static order, you must use AdapteredEffects instead of any collection method of the IList interface.
        /// </summary>
        public ReadOnlyCollection<IPropertyAttachable> AdapteredEffects { get { return this.ToList().AsReadOnly(); } }

        /// <summary>
        /// Flattens the references of all items into a materialized list, so callers do not
        /// re-enumerate the items.
        /// </summary>
        public sealed override IEnumerable<ResourceReference> ProjectReferences { get { return this.SelectMany(c => c.ProjectReferences).ToList(); } }

        /// <summary>
        /// Gives subclasses typed T items, which the public enumerator does not offer because it
        /// yields IPropertyAttachable.
        /// </summary>
        protected IEnumerator<T> GetSynchronizedEnumerator() {
            return new SynchronizedEnumerator<T>(this.adaptered, "Adaptered");
        }

        protected IReadOnlyDictionary<T, SubPropertyContext> SubPropertyContexts {
            get { return this._subPropertyContext.AsReadOnly(); }
        }

        /// <summary>
        /// Returns null for input that is not a T and for an item without its own context. The
        /// lookup takes the list lock because the map is changed under that same lock.
        /// </summary>
        public SubPropertyContext GetSubPropertyContext(IPropertyAttachable toAdaptered) {
            T casted = toAdaptered as T;
            if(casted == null)
                return null;
            SubPropertyContext ctx;
            lock(this.adaptered) {
                if(!this._subPropertyContext.TryGetValue(casted, out ctx))
                    return null;
            }
            return ctx;
        }

        //- - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - 
        public IEnumerator<IPropertyAttachable> GetEnumerator() {
            // This enumerator works on a copy of the list taken under the lock, so a change during
            // iteration does not affect it.
            lock(this.adaptered)
                return this.adaptered.Cast<IPropertyAttachable>().ToList().GetEnumerator();
        }

        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() {
            return this.GetEnumerator();
        }

        /// <summary>
        /// Adding through the collection interface goes the same way as AddAdaptable without a
        /// sub-property context, so a duplicate is silently ignored.
        /// </summary>
        void System.Collections.Generic.ICollection<IPropertyAttachable>.Add(IPropertyAttachable item) {
            this.AddAdaptable(item);
        }

        void System.Collections.Generic.ICollection<IPropertyAttachable>.Clear() {
            // Both containers are emptied under one lock, so no reader sees items without their
            // contexts or contexts without their items.
            lock(this.adaptered) {
                this.adaptered.Clear();
                this._subPropertyContext.Clear();
            }
            // Clear also removes the _subPropertyContext entries.
            this.Dirty = true;
        }

        /// <summary>
        /// Input that is not a T can never be contained, so it returns false without taking the
        /// lock.
        /// </summary>
        bool System.Collections.Generic.ICollection<IPropertyAttachable>.Contains(IPropertyAttachable item) {
            T casted = item as T;
            if(casted == null)
                return false;
            lock(this.adaptered)
                return this.adaptered.Contains(casted);
        }

        /// <summary>
        /// Copying to an array is not offered; callers use AdapteredEffects or enumerate instead.
        /// </summary>
        void System.Collections.Generic.ICollection<IPropertyAttachable>.CopyTo(IPropertyAttachable[] array, int arrayIndex) {
            throw new NotSupportedException();
        }


        public Int32 Count {
            get { lock(this.adaptered) return this.adaptered.Count; }
        }

        /// <summary>
        /// The index follows insertion order. An out-of-range index throws from the underlying
        /// List.
        /// </summary>
        protected T this[Int32 index] {
            get { lock(this.adaptered) return this.adaptered[index]; }
        }

        Boolean System.Collections.Generic.ICollection<IPropertyAttachable>.IsReadOnly {
            get { return false; }
        }

        Boolean System.Collections.Generic.ICollection<IPropertyAttachable>.Remove(IPropertyAttachable item) {
            return this.RemoveAdaptable(item);
        }

        //- - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - 

        public override IRealtimeTimestamp Timestamp {
            get { return base.Timestamp; }
            // The base timestamp is set first, then each item receives the same value.
            set {
                base.Timestamp = value;
                foreach(IPropertyAttachable cFilter in this)
                    cFilter.Timestamp = value;
            }
        }

        /// <summary>
        /// Every item receives the adapter's using context, whatever its sub-property context.
        /// </summary>
        protected override void UsingContextSetHook() {
            base.UsingContextSetHook();
            foreach(IPropertyAttachable cAnt in this)
                cAnt.setUsingContext(this.UsingContext);
        }

        /// <summary>
        /// Only items without their own sub-property context receive the adapter's property
        /// context. Items with one keep the context given in SetSubPropertyContext.
        /// </summary>
        protected sealed override void UsingPropertyContextSetHook(Boolean onLoadOrClone, Boolean first) {
            base.UsingPropertyContextSetHook(onLoadOrClone, first);
            foreach(var cAnt in this.Where(c => GetSubPropertyContext(c) == null))
                cAnt.setUsingPropertyContext(this.UsingPropertyContext, onLoadOrClone);
        }

        /// <summary>
        /// Checks the runtime type only; subclasses narrow it, e.g. by destination property.
        /// </summary>
        public virtual Boolean CanAdapt(IPropertyAttachable toAdapt, IDevicePropertyBase destProperty) {
            return toAdapt is T;
        }

        /// <summary>
        /// Returns false for every bag and property, so the adapter is never picked by that check
        /// itself.
        /// </summary>
        public sealed override Boolean canFilter(AttachableParameterBag bag, IDevicePropertyBase prop) {
            return false;
        }

        public virtual Boolean AddAdaptable(IPropertyAttachable toAdapt) {
            return AddAdaptable(toAdapt, null, false);
        }

        public virtual Boolean AddAdaptable(IPropertyAttachable toAdapt, SubPropertyContext subProp) {
            return AddAdaptable(toAdapt, subProp, false);
        }

        /// <summary>
        /// Returns true only when a new T was added. A null, an item of another type or an item
        /// already present yields false, and nothing changes.
        /// </summary>
        private Boolean AddAdaptable(IPropertyAttachable toAdapt, SubPropertyContext subProp, Boolean onLoad) {
            T casted = toAdapt as T;
            if(casted != null){
                lock(this.adaptered) {
                    if(!this.adaptered.Contains(casted)) {
                        this.adaptered.Add(casted);
                        if(this.UsingContext != null)
                            casted.setUsingContext(this.UsingContext);
                        // A given sub-property context takes precedence over the adapter's
                        // property context; the item never receives both. SetSubPropertyContext
                        // locks the list again, which Monitor allows on the same thread.
                        if(subProp != null)
                            SetSubPropertyContext(casted, subProp, onLoad);
                        else if(this.UsingPropertyContext != null)
                            casted.setUsingPropertyContext(this.UsingPropertyContext, onLoad);
                        this.Dirty = true;
                        this.clearFannedChildrenBlocks();
                        return true;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Returns false when the item is not a T or not present. Otherwise the item and its
        /// sub-property context go together and the adapter is marked dirty.
        /// </summary>
        public virtual Boolean RemoveAdaptable(IPropertyAttachable toAdapt) {
            T casted = toAdapt as T;
            if(casted != null)
                lock(this.adaptered) {
                    if(this.adaptered.Remove(casted)) {
                        this.Dirty = true;
                        this.clearFannedChildrenBlocks();
                        this._subPropertyContext.Remove(casted);
                        return true;
                    }
                }
            return false;
        }

        public void SetSubPropertyContext(IPropertyAttachable toAdapt, SubPropertyContext subProp) {
            SetSubPropertyContext(toAdapt, subProp, false);
        }
        /// <summary>
        /// Ignored for items not in the adapter, so AddAdaptable must run first. For a present item
        /// the map entry is replaced, the item's property context is overwritten, and then the
        /// subclass hook runs.
        /// </summary>
        private void SetSubPropertyContext(IPropertyAttachable toAdapt, SubPropertyContext subProp, Boolean onLoadOrClone) {
            T casted = toAdapt as T;
            if(casted != null){
                lock(this.adaptered) {
                    if(this.adaptered.Contains(casted)) {
                        this._subPropertyContext[casted] = subProp;
                        casted.setUsingPropertyContext(subProp, onLoadOrClone);

                        // Runs while the list lock is held, so an override must not wait for
                        // another thread that needs this adapter.
                        OnSubPropertyContextSet(casted, subProp, onLoadOrClone);
                    }
                }
            }
        }
        protected virtual void OnSubPropertyContextSet(T toAdapt, SubPropertyContext subProp, Boolean onLoadOrClone) { 
        }

        /// <summary>
        /// The children are written in snapshot order, and loading adds them back in that order.
        /// </summary>
        public sealed override void saveToManagedTree(ManagedTreeItem item, LumosIOContext context) {
            base.saveToManagedTree(item, context);
            item.setValue<String>("IsAdapterFor", AdapteredType);
            foreach(T cAdapterd in this) {
                ManagedTreeItem tIt = new ManagedTreeItem("Adaptered");
                cAdapterd.saveToManagedTree(tIt, context);
                SubPropertyContext cCtx;
                Boolean hasCtx;
                lock(this.adaptered)
                    hasCtx = this._subPropertyContext.TryGetValue(cAdapterd, out cCtx);
                if(hasCtx)
                    tIt.setValue<SubPropertyContext>("AdapteredContext", cCtx);
                item.AddChild(tIt);
            }
            ManagedTreeItem hock = new ManagedTreeItem("HockedItem");
            // The "HockedItem" child is written only when the subclass hook reports that it stored
            // something.
            if(this.saveToManagedTreeHock(hock, context))
                item.AddChild(hock);

            if(context.ResetDirty)
                this.Dirty = false;
        }

        protected virtual Boolean saveToManagedTreeHock(ManagedTreeItem item, LumosIOContext context) {
            return false;
        }

        /// <summary>
        /// Each saved child is rebuilt through AttachableManager and re-added with onLoad true, so
        /// the item learns that its context comes from loading. A child that does not rebuild as a
        /// T aborts the whole load with ItemLoadException.
        /// </summary>
        public sealed override void loadFromManagedTree(ManagedTreeItem item, LumosIOContext context) {
            base.loadFromManagedTree(item, context);
            foreach(ManagedTreeItem cAdapterd in item.GetChildren("Adaptered")) {
                IPropertyAttachable loaded = AttachableManager.getInstance().createSavedInstance(cAdapterd, context);
                // A missing "AdapteredContext" value yields null, and the item then receives the
                // adapter's property context instead.
                SubPropertyContext pc = cAdapterd.hasValue<SubPropertyContext>("AdapteredContext") ? cAdapterd.getValue<SubPropertyContext>("AdapteredContext") : null;
                T casted = loaded as T;
                if(casted != null)
                    AddAdaptable(casted, pc, true);
                else
                    throw org.symefen.lumos.Kernel.Exceptions.ItemLoadException.UnableToLoad("AdapteredItem", "AbstractFilterAdapter");
            }

            ManagedTreeItem hockItem = item.GetChild("HockedItem");
            if(hockItem != null)
                this.loadFromManagedTreeHock(hockItem, context);

            // Only the adapter's own flag is cleared; items still report their own dirty state
            // through Dirty.
            if(context.ResetDirty)
                this.Dirty = false;
        }

        protected virtual void loadFromManagedTreeHock(ManagedTreeItem item, LumosIOContext context) {
        }

        /// <summary>
        /// The adapter exposes no parameters of its own.
        /// </summary>
        protected sealed override IEnumerable<AttachableParameter> ParametersInternal {
            get { return Enumerable.Empty<AttachableParameter>(); }
        }

        protected sealed override Object getParameterInternal(String name) {
            return base.getParameterInternal(name);
        }

        /// <summary>
        /// A parameter marks the adapter dirty only when the base reports that it accepted the
        /// value.
        /// </summary>
        protected sealed override Boolean setParameterInternal(String name, Object value) {
            Boolean local = base.setParameterInternal(name, value);
            if(local)
                this.Dirty = true;
            return local;
        }

        /// <summary>
        /// The icon is an empty square bitmap, iconSize pixels on each side, whatever the time.
        /// </summary>
        System.Drawing.Bitmap IPropertyValueFilter.getPictureData(int iconSize, long timeInMs) {
            return new System.Drawing.Bitmap(iconSize, iconSize);
        }

        /// <summary>
        /// Saved as "IsAdapterFor" next to the items.
        /// </summary>
        public abstract String AdapteredType { get; }
    }
}
