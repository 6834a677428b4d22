using System;
using org.symefen.lumos.Kernel.PropertyType;

namespace org.symefen.lumos.Kernel.HAL.Lists
{
    /// <summary>
    /// Event Arguments for triggered events of an AbstractList.
    /// </summary>
    public class ListChangedEventArgs : EventArgs
    {
        /// <summary>
        /// Changed item
        /// </summary>
        public readonly IEnumObject Item;

        /// <summary>
        /// The new index of the item.
        /// </summary>
        public readonly int Index;

        /// <summary>
        /// Old index of the item. -1 if this is not used. This is used during moving an item inside the list.
        /// </summary>
        public readonly int OldIndex = -1;

        /// <summary>
        /// Constructor without OldIndex usage
        /// </summary>
        /// <param name="item">Changed item</param>
        /// <param name="index">New index of the item</param>
        public ListChangedEventArgs(IEnumObject item, int index)
        {
            // OldIndex stays -1 for add and remove events; only moves set it.
            Item = item;
            Index = index;
        }

        /// <summary>
        /// Constructor with OldIndex usage
        /// </summary>
        /// <param name="item">Changed item</param>
        /// <param name="index">New index of the item</param>
        /// <param name="oldIndex">Old index before it was moved</param>
        public ListChangedEventArgs(IEnumObject item, int index, int oldIndex) : this(item, index)
        {
            // Index is the position after the move. Clamping in moveObject can make it differ from
            // the position that was requested.
            OldIndex = oldIndex;
        }
    }
}
