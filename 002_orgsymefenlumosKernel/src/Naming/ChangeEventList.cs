using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using LumosLIB.Tools.Saving;
using LumosLIB.Kernel.Log;

namespace LumosLIB.Tools.Collections {
    /// <summary>
    /// A list that reports every change of its content to one handler, as a
    /// <see cref="CollectionPropertyChangedEventArgs"/> named after the property the list backs,
    /// carrying the ids (given by the id function) of the items concerned.
    /// <para/>
    /// The list is its own lock object: the owners lock it while changing it, and
    /// <see cref="SynchronizedReadOnlyCollection{T}"/> locks it while reading. The methods lock it
    /// too, and enumerate a snapshot, so a change during an enumeration doesn't break it.
    /// While events are suspended (<see cref="SuspendEvents"/>) the changes are collected and
    /// reported as one event by the last <see cref="ResumeEvents"/>.
    /// </summary>
    public class ChangeEventList<T> : IList<T>, IReadOnlyList<T> {
        private static readonly ILumosLog log = LumosLogger.getInstance(typeof(ChangeEventList<T>));

        private readonly List<T> items = new List<T>();
        private readonly Action<ChangeEventList<T>, CollectionPropertyChangedEventArgs> changed;
        private readonly Func<ListChangedItem<T>, string> idOf;

        private int suspendCount;
        private readonly List<string> pendingAdded = new List<string>();
        private readonly List<string> pendingRemoved = new List<string>();
        private readonly List<string> pendingMoved = new List<string>();
        private bool pendingCleared;

        public ChangeEventList(string name, Action<ChangeEventList<T>, CollectionPropertyChangedEventArgs> changed,
            Func<ListChangedItem<T>, string> idOf) {
            Name = name;
            this.changed = changed;
            this.idOf = idOf;
        }

        public ChangeEventList(string name, Action<ChangeEventList<T>, CollectionPropertyChangedEventArgs> changed,
            Func<ListChangedItem<T>, string> idOf, IEnumerable<T> initialItems)
            : this(name, changed, idOf) {
            if (initialItems != null)
                items.AddRange(initialItems);
        }

        /// <summary>The name of the property this list backs (the PropertyName of its events).</summary>
        public string Name { get; private set; }

        public bool EventsSuspended {
            get { lock (this) return suspendCount > 0; }
        }

        #region Reading

        public int Count {
            get { lock (this) return items.Count; }
        }

        public bool IsReadOnly {
            get { return false; }
        }

        public T this[int index] {
            get { lock (this) return items[index]; }
            set {
                T old;
                lock (this) {
                    old = items[index];
                    if (Equals(old, value))
                        return;
                    items[index] = value;
                }
                Raise(ECollectionChangeType.CHANGED, new[] { value }, new[] { old }, null);
            }
        }

        public bool Contains(T item) {
            lock (this) return items.Contains(item);
        }

        public int IndexOf(T item) {
            lock (this) return items.IndexOf(item);
        }

        public void CopyTo(T[] array, int arrayIndex) {
            lock (this) items.CopyTo(array, arrayIndex);
        }

        public T[] ToArray() {
            lock (this) return items.ToArray();
        }

        public IEnumerator<T> GetEnumerator() {
            return ((IEnumerable<T>)ToArray()).GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator() {
            return GetEnumerator();
        }

        #endregion

        #region Changing

        public void Add(T item) {
            lock (this) items.Add(item);
            Raise(ECollectionChangeType.ADDED, new[] { item }, null, null);
        }

        public void AddRange(IEnumerable<T> newItems) {
            if (newItems == null)
                return;
            T[] added = newItems.ToArray();
            if (added.Length == 0)
                return;
            lock (this) items.AddRange(added);
            Raise(ECollectionChangeType.ADDED, added, null, null);
        }

        public void Insert(int index, T item) {
            lock (this) items.Insert(index, item);
            Raise(ECollectionChangeType.ADDED, new[] { item }, null, null);
        }

        public void InsertRange(int index, IEnumerable<T> newItems) {
            if (newItems == null)
                return;
            T[] added = newItems.ToArray();
            if (added.Length == 0)
                return;
            lock (this) items.InsertRange(index, added);
            Raise(ECollectionChangeType.ADDED, added, null, null);
        }

        public bool Remove(T item) {
            lock (this) {
                if (!items.Remove(item))
                    return false;
            }
            Raise(ECollectionChangeType.REMOVED, null, new[] { item }, null);
            return true;
        }

        public void RemoveAt(int index) {
            T item;
            lock (this) {
                item = items[index];
                items.RemoveAt(index);
            }
            Raise(ECollectionChangeType.REMOVED, null, new[] { item }, null);
        }

        /// <summary>Removes the given items; returns how many were in the list.</summary>
        public int RemoveRange(IEnumerable<T> oldItems) {
            if (oldItems == null)
                return 0;
            List<T> removed = new List<T>();
            lock (this) {
                foreach (T item in oldItems.ToArray()) {
                    if (items.Remove(item))
                        removed.Add(item);
                }
            }
            if (removed.Count > 0)
                Raise(ECollectionChangeType.REMOVED, null, removed, null);
            return removed.Count;
        }

        /// <summary>Removes every item the predicate matches; returns how many.</summary>
        public int RemoveAll(Predicate<T> match) {
            List<T> removed;
            lock (this) {
                removed = items.FindAll(match);
                items.RemoveAll(match);
            }
            if (removed.Count > 0)
                Raise(ECollectionChangeType.REMOVED, null, removed, null);
            return removed.Count;
        }

        public void Clear() {
            T[] removed;
            lock (this) {
                removed = items.ToArray();
                items.Clear();
            }
            if (removed.Length > 0)
                Raise(ECollectionChangeType.CLEARED, null, removed, null);
        }

        /// <summary>
        /// Moves the item so that it ends up at <paramref name="destIndex"/> (its index afterwards;
        /// an index at or past the end moves it to the end). False if the item isn't in the list.
        /// </summary>
        public bool Move(int destIndex, T item) {
            lock (this) {
                int source = items.IndexOf(item);
                if (source < 0)
                    return false;
                int dest = Math.Max(0, Math.Min(destIndex, items.Count - 1));
                if (dest == source)
                    return true;
                items.RemoveAt(source);
                items.Insert(dest, item);
            }
            Raise(ECollectionChangeType.MOVED, null, null, new[] { item });
            return true;
        }

        /// <summary>
        /// Moves the given items (those in the list, in the given order) together so that the first
        /// ends up at <paramref name="destIndex"/> (clamped to the list). False if none is in the list.
        /// </summary>
        public bool MoveRange(int destIndex, IEnumerable<T> moveItems) {
            if (moveItems == null)
                return false;
            List<T> moved;
            lock (this) {
                moved = moveItems.Distinct().Where(items.Contains).ToList();
                if (moved.Count == 0)
                    return false;
                foreach (T item in moved)
                    items.Remove(item);
                int dest = Math.Max(0, Math.Min(destIndex, items.Count));
                items.InsertRange(dest, moved);
            }
            Raise(ECollectionChangeType.MOVED, null, null, moved);
            return true;
        }

        #endregion

        #region Events

        /// <summary>
        /// Holds back the change events until the matching <see cref="ResumeEvents"/>; calls nest.
        /// </summary>
        public void SuspendEvents() {
            lock (this) suspendCount++;
        }

        /// <summary>
        /// Ends a <see cref="SuspendEvents"/>; the last one reports the changes made meanwhile as one event.
        /// </summary>
        public void ResumeEvents() {
            CollectionPropertyChangedEventArgs args = null;
            lock (this) {
                if (suspendCount == 0)
                    return;
                if (--suspendCount > 0)
                    return;
                if (pendingAdded.Count + pendingRemoved.Count + pendingMoved.Count > 0 || pendingCleared) {
                    ECollectionChangeType type = ECollectionChangeType.CHANGED;
                    if (pendingCleared && pendingAdded.Count == 0 && pendingMoved.Count == 0)
                        type = ECollectionChangeType.CLEARED;
                    else if (!pendingCleared && pendingRemoved.Count + pendingMoved.Count == 0)
                        type = ECollectionChangeType.ADDED;
                    else if (!pendingCleared && pendingAdded.Count + pendingMoved.Count == 0)
                        type = ECollectionChangeType.REMOVED;
                    else if (!pendingCleared && pendingAdded.Count + pendingRemoved.Count == 0)
                        type = ECollectionChangeType.MOVED;
                    args = new CollectionPropertyChangedEventArgs(Name, type, pendingAdded, pendingRemoved, pendingMoved.Distinct());
                }
                pendingAdded.Clear();
                pendingRemoved.Clear();
                pendingMoved.Clear();
                pendingCleared = false;
            }
            if (args != null)
                Fire(args);
        }

        private void Raise(ECollectionChangeType type, IEnumerable<T> added, IEnumerable<T> removed, IEnumerable<T> moved) {
            string[] addedIDs = IDs(added);
            string[] removedIDs = IDs(removed);
            string[] movedIDs = IDs(moved);
            lock (this) {
                if (suspendCount > 0) {
                    pendingAdded.AddRange(addedIDs);
                    pendingRemoved.AddRange(removedIDs);
                    pendingMoved.AddRange(movedIDs);
                    pendingCleared |= type == ECollectionChangeType.CLEARED;
                    return;
                }
            }
            Fire(new CollectionPropertyChangedEventArgs(Name, type, addedIDs, removedIDs, movedIDs));
        }

        private string[] IDs(IEnumerable<T> changedItems) {
            if (changedItems == null)
                return new string[0];
            return changedItems.Select(IdOf).ToArray();
        }

        private string IdOf(T item) {
            if (idOf != null) {
                try {
                    return idOf(new ListChangedItem<T>(item));
                } catch (Exception e) {
                    log.Debug("No id for an item of {0}: {1}", Name, e.Message);
                }
            }
            return item == null ? null : item.ToString();
        }

        private void Fire(CollectionPropertyChangedEventArgs args) {
            if (changed == null)
                return;
            try {
                changed(this, args);
            } catch (Exception e) {
                log.Error("Change handler of {0} failed: {1}", Name, e);
            }
        }

        #endregion

        public override string ToString() {
            return Name + " (" + Count + ")";
        }
    }
}
