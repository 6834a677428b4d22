// Stand-in for the maker's shared library (LumosLIB): a ring buffer of the last n items.
using System;
using System.Collections;
using System.Collections.Generic;

namespace LumosLIB.Tools.Collections
{
    /// <summary>
    /// Keeps the last Capacity items; when full, each added item displaces the oldest. Thread
    /// safe; enumerates a snapshot from oldest to newest.
    /// </summary>
    public sealed class CircularBuffer<T> : IEnumerable<T>
    {
        private readonly T[] items;
        private int start;
        private int count;

        public CircularBuffer(int capacity)
        {
            if (capacity <= 0) throw new ArgumentOutOfRangeException(nameof(capacity));
            items = new T[capacity];
        }

        public void Add(T item)
        {
            lock (items)
            {
                if (count < items.Length)
                {
                    items[(start + count) % items.Length] = item;
                    count++;
                }
                else
                {
                    items[start] = item;
                    start = (start + 1) % items.Length;
                }
            }
        }

        public IEnumerator<T> GetEnumerator()
        {
            var snapshot = new List<T>();
            lock (items)
                for (int i = 0; i < count; i++)
                    snapshot.Add(items[(start + i) % items.Length]);
            return snapshot.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }
}
