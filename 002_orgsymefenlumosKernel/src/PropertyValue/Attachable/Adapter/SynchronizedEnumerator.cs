/*
 * Enumerates a list while holding the Monitor lock on the list object from construction until
 * Dispose, so any code that locks the same list waits for the enumeration to end.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Threading;

namespace org.symefen.lumos.Kernel.PropertyValue.Attachable.Adapter
{
    /// <summary>
    /// Enumerates a list while holding its lock, so other threads can't change the list until the
    /// enumerator is disposed. Always use it in a using block.
    /// </summary>
    public sealed class SynchronizedEnumerator<T> : IEnumerator<T>
    {
        private readonly List<T> list;
        private readonly string name;
        private int index = -1;
        private bool locked;

        public SynchronizedEnumerator(List<T> list, string name)
        {
            if (list == null) throw new ArgumentNullException("list");
            this.list = list;
            this.name = name;
            // The lock is taken here, not on the first MoveNext. Monitor.Exit must run on the same
            // thread, so dispose the enumerator on the thread that created it.
            Monitor.Enter(list);
            locked = true;
        }

        public T Current
        {
            get
            {
                if (index < 0 || index >= list.Count) throw new InvalidOperationException("Enumerator of " + name + " is not on an element.");
                return list[index];
            }
        }

        object IEnumerator.Current => Current;

        public bool MoveNext()
        {
            if (!locked) throw new ObjectDisposedException(name);
            // The index stops at Count, so further calls keep returning false without the index
            // growing.
            if (index < list.Count) index++;
            return index < list.Count;
        }

        public void Reset()
        {
            index = -1;
        }

        public void Dispose()
        {
            // The flag makes a second Dispose a no-op instead of exiting a lock that is not held.
            if (!locked) return;
            locked = false;
            Monitor.Exit(list);
        }
    }
}
