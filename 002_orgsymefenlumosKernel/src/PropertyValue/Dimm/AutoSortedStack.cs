using System;
using System.Collections;
using System.Collections.Generic;

namespace org.symefen.lumos.Kernel.PropertyValue.Dimm
{
    /// <summary>
    /// A stack that keeps its elements sorted, the greatest on top (index 0). A pushed element goes
    /// above all elements that compare equal to it. Not thread-safe: callers lock the stack.
    /// </summary>
    public sealed class AutoSortedStack<T> : IEnumerable<T> where T : IComparable<T>
    {
        private readonly List<T> items;

        public AutoSortedStack(int capacity)
        {
            items = new List<T>(capacity);
        }

        public int Count => items.Count;

        public T this[int index] => items[index];

        /// <summary>
        /// The top (greatest) element; throws when the stack is empty.
        /// </summary>
        public T Peek()
        {
            if (items.Count == 0) throw new InvalidOperationException("The stack is empty.");
            return items[0];
        }

        public void Push(T item)
        {
            var i = 0;
            while (i < items.Count && item.CompareTo(items[i]) < 0) i++;
            items.Insert(i, item);
        }

        /// <summary>
        /// Replaces the element at index and moves the new one to its sorted place.
        /// </summary>
        public void Replace(int index, T item)
        {
            items.RemoveAt(index);
            Push(item);
        }

        public void RemoveAt(int index)
        {
            items.RemoveAt(index);
        }

        public IEnumerator<T> GetEnumerator()
        {
            return items.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }
}
