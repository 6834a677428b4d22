/*
 * Declares what the GUI can read from an item list (identity, name, kind, item type, default and
 * read-only flags, the items and the items it may take) and how it changes the items by position.
 */
using System;
using System.Collections.ObjectModel;
using org.symefen.lumos.Kernel.PropertyType;

namespace org.symefen.lumos.Kernel.HAL.Lists
{
    /// <summary>
    /// The part of an item list that the GUI reads and edits.
    /// </summary>
    public interface IGUIItemList
    {
        String ID { get; }

        String Name { get; set; }

        string ListType { get; }

        Type ItemType { get; }

        bool IsDefault { get; }

        bool Readonly { get; }

        ReadOnlyCollection<IEnumObject> Items { get; }

        int ItemsCount { get; }

        ReadOnlyCollection<IEnumObject> PossibleItems { get; }

        void addObject(IEnumObject obj);

        void removeObjectAt(int fromPos);

        void moveObject(int fromPos, int newPosition);
    }
}
