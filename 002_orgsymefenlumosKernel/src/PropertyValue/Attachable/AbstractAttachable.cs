/*
 * Base class for attachables that hold named parameters, track saved and dirty state, and carry a
 * timestamp plus a using context and a property context. Subclasses supply the parameter list
 * through ParametersInternal and override the protected get, set and test hooks. The public
 * getParameter and setParameter try the typed overload first and fall back to the name. Setting a
 * context runs the boundary and initial-value hooks. Cloning copies the timestamp and both
 * contexts onto the copy. Saving writes ID, Name, Type and parameters to a ManagedTreeItem, and
 * loading maps stored names back through setParameter.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using LumosLIB.Kernel;
using LumosLIB.Kernel.Log;
using LumosLIB.Tools;
using LumosLIB.Tools.Saving;
using org.symefen.lumos.Kernel.Naming;
using org.symefen.lumos.Kernel.Resource;
using org.symefen.lumos.Kernel.Scene;
using org.symefen.lumos.Kernel.Scene.Fanning;

namespace org.symefen.lumos.Kernel.PropertyValue.Attachable
{
    public abstract class AbstractAttachable : LumosRemoteObject, IPropertyAttachable, IGUIPropertyAttachable, ILookupable, IParameterable<AttachableParameter> {
        /// <summary>
        /// Backs ParentID; a non-empty value makes IsFannedClone true and redirects the
        /// AttachableID stamped in Parameters.
        /// </summary>
        private readonly WriteOnce<string> parentId = new WriteOnce<string>("ParentId");
        /// <summary>
        /// Holds lower-cased names, so the check is case-insensitive; setUsingTypeParameter skips
        /// any name listed here, so a preset value is not replaced by a type-derived one.
        /// </summary>
        private readonly HashSet<string> presetParameterSet = new HashSet<string>();
        private readonly string id;
        private readonly string attachableGroup;

        #region Ctor & Fin

        protected AbstractAttachable(string id, string attachableGroup) {
            this.id = id;
            this.attachableGroup = attachableGroup;
        }

        ~AbstractAttachable() {
            Dispose(false);
        }

        #endregion

        #region ILookupable
        public string ID {
            get {
                return id;
            }
        }
        #endregion

        #region IPropertyAttachable

        public string ParentID {
            get {
                return parentId;
            }
            protected set {
                parentId.Value = value;
            }
        }

        public virtual bool SavedTag { get; set; }

        public virtual bool Dirty { get; protected set; }

        public virtual EProcessingRequirements KernelRequirements {
            get {
                return EProcessingRequirements.None;
            }
        }
        #endregion

        #region IFanningClient

        /// <summary>
        /// For example, ParentID "A" gives true, while null or "" gives false.
        /// </summary>
        public bool IsFannedClone {
            get {
                return !String.IsNullOrEmpty(ParentID);
            }
        }

        public string AttachableGroup {
            get {
                return attachableGroup;
            }
        }

        public virtual IRealtimeTimestamp Timestamp {
            get {
                return timestamp;
            }
            set {
                // Assigned before the hook runs, so TimestampSetHook already sees the new value.
                timestamp = value;
                TimestampSetHook();
            }
        }
        #endregion

        #region PropertyContext & UsingContext handling

        public bool IsContextSet {
            get {
                return UsingContext != null;
            }
        }

        public PropertyContext UsingPropertyContext {
            get {
                return usingPropertyContext;
            }
        }

        protected UsingContextMetadata UsingContext {
            get {
                return usingContext;
            }
            private set {
                usingContext = value;
            }
        }
        private UsingContextMetadata usingContext;
        private PropertyContext usingPropertyContext;

        private IRealtimeTimestamp timestamp;

        /// <summary>
        /// first is taken before the assignment, so it is true only when the previous context was
        /// null. Boundaries are applied for every non-null context, but initial values only on the
        /// first one and outside load or clone, so loaded or cloned values are not overwritten. The
        /// hook runs even when ctx is null.
        /// </summary>
        public void setUsingPropertyContext(PropertyContext ctx, bool onLoadOrClone) {
            var first = usingPropertyContext == null;
            usingPropertyContext = ctx;
            if(UsingPropertyContext != null) {
                SetParameterBoundariesFromUsingContext();
                if(!onLoadOrClone && first) {
                    SetInitialValuesFromUsingContext();
                }
            }
            UsingPropertyContextSetHook(onLoadOrClone, first);
        }

        public void setUsingContext(UsingContextMetadata meta) {
            UsingContext = meta;
            UsingContextSetHook();
        }

        protected virtual void UsingPropertyContextSetHook(bool onLoadOrClone, bool first) {
        }

        protected virtual void SetParameterBoundariesFromUsingContext() {
        }

        protected virtual void SetInitialValuesFromUsingContext() {
        }

        protected virtual void UsingContextSetHook() {
        }

        protected virtual void TimestampSetHook() {
        }
        #endregion

        #region IParameterable

        public List<AttachableParameter> Parameters {
            get {
                // A new list is built on each call after NullToEmpty and NotNull; each entry is
                // stamped with the parent's ID for a fanned clone, otherwise with this ID.
                var list = ParametersInternal.NullToEmpty().NotNull().ToList();
                foreach(var p in list) {
                    p.AttachableID = IsFannedClone ? ParentID : ID;
                }
                return list;
            }
        }
        protected abstract IEnumerable<AttachableParameter> ParametersInternal { get; }

        /// <summary>
        /// null from the typed lookup means not handled, so the name lookup follows; a parameter
        /// whose value is really null is therefore looked up twice and still yields null.
        /// </summary>
        public object getParameter(AttachableParameter parameter) {
            var found = getParameterInternal(parameter);
            if(found == null)
                found = getParameterInternal(parameter.Name);
            return found;
        }

        protected virtual object getParameterInternal(AttachableParameter parameter) {
            return null;
        }

        protected virtual object getParameterInternal(string parameter) {
            return null;
        }

        public virtual bool setPresetParameter(string name, object value) {
            // The name is recorded before the set is tried, so even a failed set marks it as
            // preset; unlike setParameter, AfterParameterSet is not called.
            presetParameterSet.Add(name.ToLowerInvariant());
            var success = setParameterInternal(name, value);
            if(success) {
                SavedTag = false;
                Dirty = true;
            }
            return success;
        }

        /// <summary>
        /// The result is ignored and the dirty and saved flags are left as they are.
        /// </summary>
        protected void setUsingTypeParameter(string name, object value) {
            if(!IsPresetParameterSet(name)) {
                setParameterInternal(name, value);
            }
        }

        private bool IsPresetParameterSet(string name) {
            return presetParameterSet.Contains(name.ToLowerInvariant());
        }

        /// <summary>
        /// Typed setter first, then the name-based one; only on success does AfterParameterSet run,
        /// followed by clearing SavedTag and setting Dirty. A failed set leaves both flags
        /// untouched.
        /// </summary>
        public bool setParameter(AttachableParameter parameter, object value) {
            var result = setParameterInternal(parameter, value);
            if(!result)
                result = setParameterInternal(parameter.Name, value);
            if(result) {
                AfterParameterSet(parameter, value);
                SavedTag = false;
                Dirty = true;
            }
            return result;
        }

        /// <summary>
        /// Reached from loadFromManagedTree for stored names that match no current parameter; by
        /// default the value is only logged and dropped.
        /// </summary>
        protected virtual void setParameterOnLoad(string name, object value) {
            Log.Debug("Unable to Load Parameter {0} with Value: {1}", name, value);
        }

        protected virtual bool setParameterInternal(AttachableParameter parameter, object value) {
            return false;
        }

        protected virtual bool setParameterInternal(string name, object value) {
            return false;
        }

        protected virtual void AfterParameterSet(AttachableParameter parameter, object value) {

        }

        /// <summary>
        /// Only the typed testParameterInternal is consulted here; the string overload is not
        /// called. By default every value passes.
        /// </summary>
        public bool testParameter(AttachableParameter parameter, object value) {
            return testParameterInternal(parameter, value);
        }

        protected virtual bool testParameterInternal(AttachableParameter parameter, object value) {
            return true;
        }

        protected virtual bool testParameterInternal(string name, object value) {
            return true;
        }

        #endregion

        #region INamingParent

        public event PropertyChangedEvent PropertyChanged;

        protected virtual void OnPropertyChanged(PropertyChangedEventArgs args) {
            if(PropertyChanged != null)
                PropertyChanged(this, args);
        }
        #endregion

        public abstract string FQN { get; }

        public abstract string Name { get; }

        public abstract string Type { get; }

        #region Dispose

        public event EventHandler Disposed;

        /// <summary>
        /// The base hook runs first, then subscribers to Disposed are notified.
        /// </summary>
        protected override void DisposeHook(bool disposing) {
            base.DisposeHook(disposing);
            if(Disposed != null) {
                Disposed(this, EventArgs.Empty);
            }
        }

        #endregion

        #region Saving & Loading
        public virtual void saveToManagedTree(ManagedTreeItem item, LumosIOContext context) {
            item.setValue("ID", ID);
            item.setValue("Name", Name);
            item.setValue("Type", Type);
            // Each value is read through getParameter and passed through SerializeParameterValue
            // before ParameterStoreUtil stores it.
            item.AddChildren(ParameterStoreUtil.SaveParameters(Parameters.Cast<ParameterBase>(), p => SerializeParameterValue((AttachableParameter)p, getParameter((AttachableParameter)p))));
            // Only Dirty is reset; SavedTag keeps whatever value it had.
            if(context.ResetDirty)
                Dirty = false;
        }

        public virtual void loadFromManagedTree(ManagedTreeItem item, LumosIOContext context) {
            // Each matched parameter goes through setParameter, which sets Dirty and clears
            // SavedTag, so the ResetDirty check below is what clears Dirty again after loading.
            ParameterStoreUtil.LoadParameters(item.Children, (c, o) => {
                var p = this.WithName(c);
                if(p != null) setParameter(p, DeserializeParameterValue(p, o));
                else setParameterOnLoad(c, o);
            });
            if(context.ResetDirty)
                Dirty = false;
        }

        protected abstract ILumosLog Log { get; }

        protected virtual object SerializeParameterValue(AttachableParameter p, object value) {
            return value;
        }

        /// <summary>
        /// Default passes the stored value through unchanged; overrides mirror
        /// SerializeParameterValue.
        /// </summary>
        protected virtual object DeserializeParameterValue(AttachableParameter p, object value) {
            return value;
        }
        #endregion
        
        /// <summary>
        /// Returns the container type that FannedValueManager reports for sourceType, or sourceType
        /// itself when it reports none.
        /// </summary>
        protected Type getGuiParameterType(Type sourceType) {
            var container = FannedValueManager.getInstance().GetContainer(sourceType);
            if(container != null)
                return container;
            return sourceType;
        }

        /// <summary>
        /// Order matters: the timestamp first (running the copy's TimestampSetHook), then the using
        /// context, then the property context with onLoadOrClone true, so the copy gets boundaries
        /// but not fresh initial values.
        /// </summary>
        public IPropertyAttachable clone() {
            var attachable = cloneAbstractAttachable();
            attachable.Timestamp = Timestamp;
            attachable.setUsingContext(UsingContext);
            attachable.setUsingPropertyContext(UsingPropertyContext, true);
            return attachable;
        }

        protected abstract AbstractAttachable cloneAbstractAttachable();

        /// <summary>
        /// By default an attachable references no project resources.
        /// </summary>
        public virtual IEnumerable<ResourceReference> ProjectReferences {
            get {
                return Enumerable.Empty<ResourceReference>();
            }
        }
    }
}
