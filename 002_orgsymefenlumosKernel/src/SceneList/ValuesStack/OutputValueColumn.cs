using org.symefen.lumos.Kernel.DeviceProperties;
using LumosLIB.Tools;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace org.symefen.lumos.Kernel.SceneList.ValuesStack
{
    /// <summary>
    /// A column of <see cref="OutputValueItem"/>
    /// </summary>
    public sealed class OutputValueColumn
    {
        public readonly IDeviceProperty Property;
        public readonly DevicePropertyID ID;

        private readonly Dictionary<int, OutputValueItem> _items = new Dictionary<int, OutputValueItem>();

        public OutputValueColumn(DevicePropertyID id, IDeviceProperty property)
        {
            Property = property;
            ID = id;

            // A null property is allowed; when one is given, its ID must equal the column ID.
            if (Property != null && !ID.Equals(Property.getDevicePropertyID()))
                throw new ArgumentException("DeviceProperty IDs provided don't match!");

            // Defaults to true; callers switch it off per column.
            SupportsFadeDelayDown = true;
        }

        /// <summary>
        /// True if this column supports fading/delaying down.
        /// </summary>
        public Boolean SupportsFadeDelayDown { get; set; }

        /// <summary>
        /// Returns the item at the given position by index
        /// <param name="index">zero-based addressing.</param>
        /// </summary>
        public OutputValueItem this[int index]
        {
            // A row with no stored item yields null rather than throwing.
            get { return _items.TryGetWithDefault(index, null); }
        }

        public void AddItem(OutputValueItem item, int index)
        {
            lock (_items)
            {
                // Assigning by index replaces any item already in that row, and the new item is
                // pointed back at this column.
                _items[index] = item;
                item.Column = this;
            }
        }

        public void RemoveItem(OutputValueItem item)
        {
            lock (_items)
            {
                if (_items.Remove(item.Index))
                    item.Column = null;
            }
        }

        /// <summary>
        /// Gets all Items starting at <paramref name="topIndex"/> moving down until
        /// <paramref name="bottomIndex"/> (inclusive).
        /// </summary>
        public IEnumerable<OutputValueItem> GetValues(Int32 topIndex, Int32 bottomIndex)
        {
            // Walks rows downward; if topIndex is below bottomIndex nothing is returned. For top
            // 5, bottom 2, rows 5, 4, 3 and 2 are checked, skipping empty ones.
            for (int i = topIndex; i >= bottomIndex; i--)
            {
                if (_items.ContainsKey(i))
                {
                    var item = _items[i];
                    yield return item;
                }
            }
        }

        /// <summary>
        /// Gets the highest index of stored items.
        /// </summary>
        /// <returns>Index</returns>
        public Int32 Max
        {
            // Returns -1 for an empty column, so callers can tell "no rows" from row 0.
            get { return _items.Count > 0 ? _items.Keys.Max() : -1; }
        }

        public OutputValueItem Peek()
        {
            // Returns the item in the highest row, or null when the column is empty.
            return _items.Count > 0 ? _items[Max] : null;
        }
    }
}
