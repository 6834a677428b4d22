using System;
using System.Collections.Generic;

namespace org.symefen.lumos.src.Kernel.Input.v2 {
    /// <summary>
    /// Thread-safe queue holding each key at most once. Adding a queued key again keeps its place
    /// and takes the new value only when the replace check agrees; entries are taken oldest first.
    /// </summary>
    public class ConcurrentDictionarySet<TKey, TValue> {
        private readonly Func<TKey, TValue, TValue, bool> _replaceCheck;
        private readonly Dictionary<TKey, TValue> _values = new Dictionary<TKey, TValue>();
        private readonly Queue<TKey> _order = new Queue<TKey>();
        private readonly object _lock = new object();

        /// <param name="replaceCheck">(key, current value, new value): true to replace.</param>
        public ConcurrentDictionarySet(Func<TKey, TValue, TValue, bool> replaceCheck) {
            _replaceCheck = replaceCheck;
        }

        public int Count {
            get {
                lock (_lock) return _values.Count;
            }
        }

        /// <summary>
        /// Returns true when the key was not queued yet.
        /// </summary>
        public bool TryAdd(KeyValuePair<TKey, TValue> kvp) {
            lock (_lock) {
                TValue current;
                if (_values.TryGetValue(kvp.Key, out current)) {
                    if (_replaceCheck != null && _replaceCheck(kvp.Key, current, kvp.Value))
                        _values[kvp.Key] = kvp.Value;
                    return false;
                }
                _values.Add(kvp.Key, kvp.Value);
                _order.Enqueue(kvp.Key);
                return true;
            }
        }

        public bool TryTake(out KeyValuePair<TKey, TValue> kvp) {
            lock (_lock) {
                while (_order.Count > 0) {
                    TKey key = _order.Dequeue();
                    TValue value;
                    if (_values.TryGetValue(key, out value)) {
                        _values.Remove(key);
                        kvp = new KeyValuePair<TKey, TValue>(key, value);
                        return true;
                    }
                }
                kvp = default(KeyValuePair<TKey, TValue>);
                return false;
            }
        }
    }
}
