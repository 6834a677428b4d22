/*
 * Keeps a registry of affinity lists, keyed by the ID of each list's reference object, and passes
 * lookups, reorderings and persistence on to the matching list. Every read or change of the
 * dictionary locks the dictionary itself, except the lookups inside loadFromManagedTree. Dirty
 * combines this class's own flag with the flags of all registered lists. Adding a list, moving an
 * object or resetting an order sets the flag, while saving or loading clears it only when the IO
 * context asks for that. Loading only fills lists that are already registered, so lists must be
 * added before loadFromManagedTree runs.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using org.symefen.lumos.Kernel.Exceptions;
using org.symefen.lumos.Kernel.Project;
using org.symefen.lumos.Kernel.PropertyType;
using org.symefen.lumos.Kernel.Resource;
using LumosLIB.Tools;

namespace org.symefen.lumos.Kernel.HAL.Affinity
{
    public abstract class AbstractAffinityClass<T> : IAffinityClass, ILumosSaveable, IProjectItem where T : class, IEnumObject
    {
        /// <summary>
        /// Keyed by ReferenceObject.ID of each list; the dictionary instance also serves as the
        /// lock object for every access below.
        /// </summary>
        private readonly Dictionary<string, IAffinityList<T>> affineLists = new Dictionary<string, IAffinityList<T>>();
        private bool _isInitialized = false;
        private bool _dirty = false;

        protected AbstractAffinityClass()
        {
        }

        public bool Dirty
        {
            get
            {
                lock (affineLists)
                {
                    // Setting Dirty to false clears only this class's own flag, so any list that
                    // still reports Dirty keeps this getter true.
                    return _dirty || affineLists.Values.Any(c => c.Dirty);
                }
            }
            protected set
            {
                _dirty = value;
            }
        }

        internal void addAffinityList(IAffinityList<T> listToAdd)
        {
            lock (affineLists)
            {
                // A second list for the same reference-object ID is rejected with
                // AlreadyRegisteredException, so a registered list is never replaced here.
                if (affineLists.ContainsKey(listToAdd.ReferenceObject.ID))
                    throw new AlreadyRegisteredException(
                        "A List with this ReferenceObject already exists!");

                affineLists.Add(listToAdd.ReferenceObject.ID, listToAdd);
                Dirty = true;
            }
        }

        internal IAffinityList<T> getAffinityList(string id)
        {
            lock (affineLists)
            {
                return affineLists.TryGetWithDefault(id);
            }
        }

        internal bool removeAffinityList(string id)
        {
            lock (affineLists)
            {
                // Unlike adding, removing a list does not set Dirty.
                return affineLists.Remove(id);
            }
        }

        internal IEnumerable<string> AffinityListsKeys
        {
            get
            {
                lock (affineLists)
                {
                    // Returns a copy so callers can enumerate after the lock is released without
                    // seeing later additions or removals.
                    return affineLists.Keys.ToList();
                }
            }
        }

        public Type AffinityType { get { return typeof(T); } }

        public K getAffineObject<K>(K referenceObject, IEnumerable<K> possibleObjects) where K : class
        {
            lock (affineLists)
            {
                // K must be exactly T; a subtype or supertype of T is rejected with
                // ArgumentException. When no list is registered for the reference object's ID, the
                // result is null.
                if (typeof(K) == typeof(T))
                {
                    List<T> byDescendin = possibleObjects.Cast<T>().ToList();
                    T obj = referenceObject as T;
                    if (affineLists.ContainsKey(obj.ID))
                        return affineLists[obj.ID].getAffineObject(byDescendin) as K;
                    else
                        return default(K);
                }
                else
                    throw new ArgumentException("ReferenceObject is not of Type: " + AffinityType, "referenceObject");
            }
        }

        public void moveObject(string referenceObjectID, String objectID, int newPosition)
        {
            lock (affineLists)
            {
                // An unknown reference ID is ignored without error and leaves Dirty unchanged.
                if (affineLists.ContainsKey(referenceObjectID))
                {
                    affineLists[referenceObjectID].moveObject(objectID, newPosition);
                    Dirty = true;
                }
            }
        }

        public void resetOrder(string referenceObjectID)
        {
            lock (affineLists)
            {
                if (affineLists.ContainsKey(referenceObjectID))
                {
                    affineLists[referenceObjectID].resetOrder();
                    Dirty = true;
                }
            }
        }

        public virtual bool IsInitialized
        {
            get { return _isInitialized; }
            private set { _isInitialized = value; }
        }

        public virtual void initialize()
        {
            IsInitialized = true;
        }

        public virtual void shutdown()
        {
            IsInitialized = false;
        }

        /// <summary>
        /// Resolves a path segment at parts[pointer]. For example, ["AffinityList","abc"] with
        /// pointer 0 returns the AffineObjects of the list registered under "abc", and
        /// ["ReferenceList"] returns a read-only snapshot of all reference objects. Any other
        /// segment, an unknown ID or a missing ID segment yields null.
        /// </summary>
        public object lookupAffinityClass(string[] parts, int pointer)
        {
            if (parts.Length <= pointer)
                return null;

            if (parts[pointer].EqualsIgnoreCase("AffinityList", true) && parts.Length > pointer + 1)
            {
                lock (affineLists)
                {
                    if (affineLists.ContainsKey(parts[pointer + 1]))
                        return affineLists[parts[pointer + 1]].AffineObjects;
                }
            }
            else if (parts[pointer].EqualsIgnoreCase("ReferenceList", true))
            {
                lock (affineLists)
                {
                    return affineLists.Values.Select(c => c.ReferenceObject).ToList().AsReadOnly();
                }

            }
            return null;
        }

        public virtual void loadProject(LumosIOContext context, org.symefen.lumos.Kernel.Run.ELoadTime time)
        {
        }

        public virtual void saveToManagedTree(ManagedTreeItem item, LumosIOContext context)
        {
            lock (affineLists)
            {
                foreach (IAffinityList<T> list in affineLists.Values)
                {
                    // Each list becomes a child named "AffinityList" that carries its reference
                    // ID, which is the shape loadFromManagedTree matches.
                    ManagedTreeItem child = new ManagedTreeItem("AffinityList");
                    child.setValue("ID", list.ReferenceObject.ID);
                    list.saveToManagedTree(child, context);
                    item.AddChild(child);
                }
            }

            if (context.ResetDirty)
                Dirty = false;
        }

        public virtual void loadFromManagedTree(ManagedTreeItem item, LumosIOContext context)
        {
            foreach (ManagedTreeItem child in item.Children)
            {
                // Children without a string ID, or with an ID that has no registered list, are
                // skipped, so loading never creates lists.
                if (child.Name.Equals("AffinityList") && child.hasValue<string>("ID"))
                {
                    String affineObjectKey = child.getValue<string>("ID");
                    if (affineLists.ContainsKey(affineObjectKey))
                    {
                        IAffinityList<T> list = affineLists[affineObjectKey];
                        list.loadFromManagedTree(child, context);
                    }
                }
            }

            if (context.ResetDirty)
                Dirty = false;
        }
    }
}
