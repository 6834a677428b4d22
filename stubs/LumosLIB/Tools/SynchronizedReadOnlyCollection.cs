// Stand-in for the maker's shared library (LumosLIB): a read-only view of a list that another thread may change.
using System;
using System.Collections;
using System.Collections.Generic;

namespace LumosLIB.Tools
{
    /// <summary>
    /// Reads the wrapped list under a lock on it (the owner locks the same list when changing
    /// it); enumerating works on a snapshot, so a change while enumerating does no harm.
    /// </summary>
    public class SynchronizedReadOnlyCollection<T> : IReadOnlyList<T>, IList<T>
    {
        private readonly IList<T> list;

        public SynchronizedReadOnlyCollection(IList<T> list, string name)
        {
            this.list = list ?? throw new ArgumentNullException(nameof(list));
            Name = name;
        }

        /// <summary>
        /// Names the collection in messages.
        /// </summary>
        public string Name { get; }

        private object SyncRoot => list;

        public int Count
        {
            get { lock (SyncRoot) return list.Count; }
        }

        public T this[int index]
        {
            get { lock (SyncRoot) return list[index]; }
        }

        T IList<T>.this[int index]
        {
            get { return this[index]; }
            set { throw new NotSupportedException(Name + " is read-only"); }
        }

        public int IndexOf(T item)
        {
            lock (SyncRoot) return list.IndexOf(item);
        }

        void IList<T>.Insert(int index, T item)
        {
            throw new NotSupportedException(Name + " is read-only");
        }

        void IList<T>.RemoveAt(int index)
        {
            throw new NotSupportedException(Name + " is read-only");
        }

        public bool Contains(T item)
        {
            lock (SyncRoot) return list.Contains(item);
        }

        public void CopyTo(T[] array, int arrayIndex)
        {
            lock (SyncRoot) list.CopyTo(array, arrayIndex);
        }

        public IEnumerator<T> GetEnumerator()
        {
            T[] snapshot;
            lock (SyncRoot)
            {
                snapshot = new T[list.Count];
                list.CopyTo(snapshot, 0);
            }
            return ((IEnumerable<T>)snapshot).GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }

        bool ICollection<T>.IsReadOnly => true;

        void ICollection<T>.Add(T item)
        {
            throw new NotSupportedException(Name + " is read-only");
        }

        void ICollection<T>.Clear()
        {
            throw new NotSupportedException(Name + " is read-only");
        }

        bool ICollection<T>.Remove(T item)
        {
            throw new NotSupportedException(Name + " is read-only");
        }

        public override string ToString()
        {
            return Name;
        }
    }
}
