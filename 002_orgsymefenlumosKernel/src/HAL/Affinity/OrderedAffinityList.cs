using System;
using System.Collections.ObjectModel;
using System.Collections.Generic;
using System.Linq;
using LumosLIB.Tools;
using LumosLIB.Tools.I18n;
using org.symefen.lumos.Kernel.PropertyType;
using org.symefen.lumos.Kernel.Project;
using org.symefen.lumos.Kernel.Resource;

namespace org.symefen.lumos.Kernel.HAL.Affinity
{
    /// <summary>
    /// This is an affinity list for one reference object. Its order is either sorted by percentage
    /// or set by hand. Only the order of the IDs is saved.
    /// </summary>
    class OrderedAffinityList<TType> : IAffinityList<TType>, ILumosSaveable, IProjectItem where TType : class, IEnumObject
    {

        private readonly TType referenceObject;

        public OrderedAffinityList(TType reference)
        {
            referenceObject = reference;
        }

        /// <summary>
        /// Returns whether something changed in this object.
        /// </summary>
        public bool Dirty { get; protected set; }

        /// <summary>
        /// Gets the corresponding reference Object of this Affinity List.
        /// </summary>
        public TType ReferenceObject
        {
            get { return referenceObject; }
        }

        /// <summary>
        /// Gets all affine Objects in an ordered List based on the affinity.
        /// First Item is the most affine Object.
        /// </summary>
        public ReadOnlyCollection<TType> OrderedList
        {
            get
            {
                lock (affineObjects)
                {
                    // A copy is returned so that callers can enumerate it without holding the
                    // lock.
                    return affineObjects.Select(c => c.Item).ToList().AsReadOnly();
                }
            }
        }

        /// <summary>
        /// Gets the affinity list translatet to a Dictionary containing the object as key and the percentage Value of affinity as value.
        /// </summary>
        public Dictionary<TType, double> AffineObjects
        {
            get
            {
                lock (affineObjects)
                {
                    return affineObjects.ToDictionary(c => c.Item, c => c.PercentageValue);
                }
            }
        }

        private readonly List<ListItem<TType>> affineObjects = new List<ListItem<TType>>();

        private class ListItem<K> : IComparable<ListItem<K>>
        {
            public readonly K Item;
            public readonly double PercentageValue;

            public ListItem(K item, double percentageValue)
            {
                Item = item;
                PercentageValue = percentageValue;
            }

            public int CompareTo(ListItem<K> other)
            {
                if (other == null)
                    return 1;
                // The comparison is negated so that Sort puts the highest percentage first.
                return -PercentageValue.CompareTo(other.PercentageValue);
            }
        }

        /// <summary>
        /// Gets the most affine Object of the given List of possible Objects.
        /// </summary>
        /// <param name="possibleObjects">Possible Objects we can select from.</param>
        /// <returns>The first object in the Ordered List still present in possibleObjects</returns>
        public TType getAffineObject(IEnumerable<TType> possibleObjects)
        {
            lock (affineObjects)
            {
                // The list's own order decides the result. The matching instance is taken from
                // possibleObjects. The default value is returned if nothing matches.
                foreach (TType tmp in affineObjects.Select(c => c.Item))
                {
                    TType frst = possibleObjects.FirstOrDefault(c => c.Equals(tmp));
                    if (frst != null)
                        return frst;
                }
            }
            return default(TType);
        }

        /// <summary>
        /// Adds a affine Object and it's percentage affinity to this object.
        /// </summary>
        /// <param name="item">Affine Object</param>
        /// <param name="percentageValue">Affinity Percentage</param>
        public void addAffineObject(TType item, double percentageValue)
        {
            lock (affineObjects)
            {
                // Entries are appended without sorting. Call resetOrder to rank them by
                // percentage.
                affineObjects.Add(new ListItem<TType>(item, percentageValue));
            }
            Dirty = true;
        }

        /// <summary>
        /// Resets the order of the list based on Percentage affinity.
        /// </summary>
        public void resetOrder()
        {
            lock (affineObjects)
            {
                // List.Sort is unstable, so entries with equal percentages may swap places.
                affineObjects.Sort();
            }
            Dirty = true;
        }

        /// <summary>
        /// Moves the Given Object to a position in the Ordered List.
        /// </summary>
        /// <param name="objectID">ObjectID</param>
        /// <param name="newPosition">Position in Ordered List</param>
        public void moveObject(string objectID, int newPosition)
        {
            lock (affineObjects)
            {
                // The ID is matched against Item.ID. If no item has that ID, nothing moves, but
                // Dirty is still set.
                newPosition = newPosition.Limit(0, affineObjects.Count);
                for (int i = 0; i < affineObjects.Count; i++)
                {
                    ListItem<TType> listItem = affineObjects[i];
                    if (listItem.Item.ID.Equals(objectID))
                    {
                        if (newPosition != i)
                        {
                            affineObjects.RemoveAt(i);
                            affineObjects.Insert(Math.Min(newPosition, affineObjects.Count), listItem);
                        }
                        break;
                    }
                }
            }
            Dirty = true;
        }

        public void saveToManagedTree(ManagedTreeItem item, LumosIOContext context)
        {
            // Only IDs are written, in the current order. Percentages are not saved, so they must
            // be re-added before loading.
            foreach (var affineObject in OrderedList)
            {
                ManagedTreeItem affineItem = new ManagedTreeItem("ListItem");
                affineItem.setValue("ID", affineObject.ID);
                item.AddChild(affineItem);
            }
            if (context.ResetDirty)
                Dirty = false;
        }

        public void loadFromManagedTree(ManagedTreeItem item, LumosIOContext context)
        {
            IOError error = null;
            var listItems = item.GetChildren("ListItem");
            List<Pair<string, int>> tmpList = new List<Pair<string, int>>();
            int order = 0;
            // Loading only reorders entries that are already present. Saved IDs not in the list
            // are dropped, and the order indices count only the kept IDs.
            HashSet<string> existingObject = OrderedList.Select(c => c.ID).ToHashSet();
            foreach (var listItem in listItems)
            {
                if (!listItem.hasValue<string>("ID"))
                {
                    error =
                        new IOError(
                            EErrorType.WARNING,
                            "Unable to Load Affinity List for Item {0} completely! Order will be reset!".
                                _(ReferenceObject),
                            "Affinity");
                    // One entry without an ID makes the saved order unreliable. The whole list
                    // then falls back to percentage order.
                    break;
                }
                string slaveID = listItem.getValue<string>("ID");
                if (existingObject.Contains(slaveID))
                    tmpList.Add(Pair.Create(slaveID, order++));
            }
            if (error == null)
            {
                lock (affineObjects)
                {
                    // Moves are applied from the last target position to the first. The monitor is
                    // re-entrant, so the nested lock in moveObject does not block.
                    foreach (
                        Pair<string, int> orderedPair in tmpList.OrderByDescending(c => c.Right))
                        moveObject(orderedPair.Left, orderedPair.Right);
                }
            }
            else
            {
                context.PushIOError(error);
                resetOrder();
            }
            if (context.ResetDirty)
                Dirty = false;
        }
    }
}
