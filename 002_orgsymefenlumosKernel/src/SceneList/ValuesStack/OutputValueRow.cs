/*
 * Holds the output value items of one row index, keyed by device property, and keeps them
 * registered in the matching columns of the parent OutputValuesStack. setOutputValues replaces the
 * whole row content and reports which properties were overwritten, deleted or newly added. Items
 * are enumerated in dictionary order.
 */
using System;
using System.Collections.Generic;
using LumosLIB.Tools;
using org.symefen.lumos.Kernel.DeviceProperties;
using org.symefen.lumos.Kernel.Scene;
using org.symefen.lumos.Kernel.SceneList;

namespace org.symefen.lumos.Kernel.SceneList.ValuesStack
{
    /// <summary>
    ///     Hält eine Row mit allen Werten
    /// </summary>
    public sealed class OutputValueRow : IEnumerable<OutputValueItem>
    {
        private readonly OutputValuesStack _parent;
        private readonly Dictionary<DevicePropertyID, OutputValueItem> _items = new Dictionary<DevicePropertyID, OutputValueItem>();

        public OutputValueRow(int index, OutputValuesStack parent)
        {
            _parent = parent;
            Index = index;
        }

        public int Count
        {
            get { return _items.Count; }
        }

        public int Index { get; private set; }

        public bool AutoprepareEnabled { get; set; }

        public OutputValueItem this[DevicePropertyID id]
        {
            // Returns null when the row has no item for the property.
            get { return LumosTools.TryGetWithDefault(_items, id, null); }
        }

        public void setOutputValues(IDictionary<DevicePropertyID, IOutputValue> values,
            out IDictionary<DevicePropertyID, Pair<OutputValueItem, OutputValueItem>> overwritten,
            out IDictionary<DevicePropertyID, OutputValueItem> deleted,
            out IDictionary<DevicePropertyID, OutputValueItem> _new)
        {
            overwritten = new Dictionary<DevicePropertyID, Pair<OutputValueItem, OutputValueItem>>();
            deleted = new Dictionary<DevicePropertyID, OutputValueItem>();
            _new = new Dictionary<DevicePropertyID, OutputValueItem>();

            // Every existing item is taken out of its column, marked deleted and detached from the
            // row, even if the new values contain the same property.
            foreach (var row in _items)
            {
                var column = _parent.getOrCreateColumn(row.Key, row.Value.Value.Property);
                column.RemoveItem(row.Value);
                deleted[row.Key] = row.Value;

                row.Value.Row = null;
            }
            _items.Clear();

            // Each value gets a fresh OutputValueItem, so fade state starts again even for a
            // property that is only overwritten.
            foreach (var row in values)
            {
                var column = _parent.getOrCreateColumn(row.Key, row.Value.Property);

                var item = new OutputValueItem(row.Value) { Row = this };

                _items[row.Key] = item;
                column.AddItem(item, Index);

                // With old keys {A,B} and new keys {B,C}, B ends up in overwritten as (old, new),
                // A stays in deleted and C goes to _new.
                if (deleted.ContainsKey(row.Key))
                {
                    var del = deleted[row.Key];
                    deleted.Remove(row.Key);
                    overwritten.Add(row.Key, Pair.Create(del, item));
                }
                else
                    _new.Add(row.Key, item);
            }
        }

        public IEnumerator<OutputValueItem> GetEnumerator()
        {
            return _items.Values.GetEnumerator();
        }

        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }
}
