using System.Collections.Generic;
using System.Linq;

namespace org.symefen.lumos.Kernel.Scene.Entry.Factory
{
    /// <summary>
    /// A dictionary that keeps its entries in an order of their own: values can be reached by key
    /// or by position, and entries inserted at a position. Not thread safe.
    /// </summary>
    public class OrderedDictionary<TKey, TValue>
    {
        private readonly List<KeyValuePair<TKey, TValue>> entries = new List<KeyValuePair<TKey, TValue>>();
        private readonly Dictionary<TKey, TValue> lookup = new Dictionary<TKey, TValue>();

        public int Count
        {
            get { return entries.Count; }
        }

        /// <summary>
        /// The values in their order.
        /// </summary>
        public IEnumerable<TValue> Values
        {
            get { return entries.Select(c => c.Value); }
        }

        public TValue this[TKey key]
        {
            get { return lookup[key]; }
        }

        public TValue this[int index]
        {
            get { return entries[index].Value; }
        }

        public bool ContainsKey(TKey key)
        {
            return lookup.ContainsKey(key);
        }

        /// <summary>
        /// Throws an ArgumentException if the key is already present.
        /// </summary>
        public void Insert(int index, TKey key, TValue value)
        {
            lookup.Add(key, value);
            entries.Insert(index, new KeyValuePair<TKey, TValue>(key, value));
        }

        public bool Remove(TKey key)
        {
            if (!lookup.Remove(key))
                return false;
            entries.RemoveAt(entries.FindIndex(c => EqualityComparer<TKey>.Default.Equals(c.Key, key)));
            return true;
        }

        public void Clear()
        {
            entries.Clear();
            lookup.Clear();
        }
    }
}
