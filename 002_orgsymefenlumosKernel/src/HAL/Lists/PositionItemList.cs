using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using LumosLIB.Tools;
using LumosLIB.Tools.I18n;
using org.symefen.lumos.Kernel.Exceptions;
using org.symefen.lumos.Kernel.PropertyType;
using org.symefen.lumos.Kernel.Resource;

namespace org.symefen.lumos.Kernel.HAL.Lists
{
    /// <summary>
    /// Class for a List of Positions
    /// </summary>
    internal class PositionItemList : AbstractItemList<EnumPosition>
    {
        /// <summary>
        /// Translation-Key for the List-Name, should not be null
        /// </summary>
        public static readonly string POSITIONLIST_TYPE = DummyT._("Positionlist");

        /// <summary>
        /// Default Positions inside the list if no other one was given in the xml file
        /// </summary>
        public static readonly ReadOnlyCollection<Position> DefaultPositions = new List<Position>
        {new Position(-50.0, 50.0), new Position(50.0, 50.0), new Position(50.0, -50.0), new Position(-50.0, -50.0)}
            .AsReadOnly();

        /// <summary>
        /// Constructor of the PositionItemList
        /// </summary>
        /// <param name="id">ID of the list</param>
        public PositionItemList(string id) : base(id, POSITIONLIST_TYPE)
        {
        }

        /// <summary>
        /// Add DefaultPositions to the list
        /// </summary>
        protected override void makeDefaultInternal()
        {
            // The Position values are wrapped as EnumPosition and appended one at a time, and each
            // append raises ItemAdded and sets Dirty.
            DefaultPositions.ForEach(c => addObject(EnumPosition.FromPosition(c)), false);
        }

        /// <summary>
        /// Return a new empty list with a new ID
        /// </summary>
        /// <returns>The new list</returns>
        protected override IItemList cloneInternal()
        {
            // Only an empty list is created here; the base clone copies the name and the items
            // into it.
            return new PositionItemList(Guid.NewGuid().ToString());
        }

        /// <summary>
        /// Method to clone one Item in the List
        /// </summary>
        /// <param name="org">Item to clone</param>
        /// <returns>Cloned Item</returns>
        protected override EnumPosition cloneItemInternal(EnumPosition org)
        {
            // Unlike the colour and gobo lists, this list clones each item, so a cloned list does
            // not share item objects with the original.
            return org.clone();
        }

        /// <summary>
        /// Saves a Position from the List Item to the ManagedTreeItem
        /// </summary>
        /// <param name="item">List Item</param>
        /// <returns>ManagedTreeItem of EnumPosition</returns>
        protected override ManagedTreeItem SaveItem(EnumPosition item)
        {
            ManagedTreeItem posItem = new ManagedTreeItem("ListPosition");
            posItem.setValue("Position", item.PositionPosition);
            return posItem;
        }

        /// <summary>
        /// Load a Position from a ManagedTreeItem
        /// </summary>
        /// <param name="t">ManagedTreeItem</param>
        /// <returns>PositionItem made from the ManagedTreeItem or null</returns>
        /// <exception cref="ItemLoadException">If The Item doesn't contain a Position value</exception>
        protected override EnumPosition LoadItem(ManagedTreeItem t)
        {
            // Children with another name are skipped quietly, while a ListPosition child without
            // its value stops the whole load.
            if (!t.Name.Equals("ListPosition"))
                return null;
            if (!t.hasValue<Position>("Position"))
                throw ItemLoadException.UnableToLoad("Position", "PositionItemList");
            return EnumPosition.FromPosition(t.getValue<Position>("Position"));
        }
    }
}
