using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using LumosLIB.Tools;
using LumosLIB.Tools.I18n;
using org.symefen.lumos.Kernel.Exceptions;
using org.symefen.lumos.Kernel.PropertyType;
using org.symefen.lumos.Kernel.Resource;
using Color = System.Drawing.Color;

namespace org.symefen.lumos.Kernel.HAL.Lists
{
	/// <summary>
	///     Class for a list of Colors
	/// </summary>
	internal class ColorItemList : AbstractItemList<EnumColor>
    {
        /// <summary>
        ///     Translation-Key for the List-Name, should not be null
        /// </summary>
        public static readonly string COLORLIST_TYPE = DummyT._("Colorlist");

        /// <summary>
        ///     Default Colors inside the list if no other one was given in the xml file
        /// </summary>
        public static readonly ReadOnlyCollection<Color> DefaultColors = new List<Color>
        {Color.Red, Color.Green, Color.Blue, Color.Yellow}.AsReadOnly();

        /// <summary>
        ///     Constructor of the ColorItemList
        /// </summary>
        /// <param name="id">ID of the list</param>
        public ColorItemList(string id) : base(id, COLORLIST_TYPE)
        {
        }

        /// <summary>
        ///     Add DefaultColors to the list
        /// </summary>
        protected override void makeDefaultInternal()
        {
            // Each colour is wrapped with null for both the second and third arguments and 0 for
            // the fourth.
            DefaultColors.ForEach(c => addObject(EnumColor.FromColor(c, null, null, 0)), false);
        }

        /// <summary>
        ///     Return a new empty list with a new ID
        /// </summary>
        /// <returns>The new list</returns>
        protected override IItemList cloneInternal()
        {
            return new ColorItemList(Guid.NewGuid().ToString());
        }

        /// <summary>
        ///     Method to clone one Item in the List
        /// </summary>
        /// <param name="org">Item to clone</param>
        /// <returns>Cloned Item</returns>
        protected override EnumColor cloneItemInternal(EnumColor org)
        {
            // The same EnumColor instance is returned, so a cloned list shares colour objects with
            // the original.
            return org;
        }

        /// <summary>
        ///     Saves a Color from the List Item to the ManagedTreeItem
        /// </summary>
        /// <param name="item">List Item</param>
        /// <returns>ManagedTreeItem of EnumColor</returns>
        protected override ManagedTreeItem SaveItem(EnumColor item)
        {
            ManagedTreeItem colorItem = new ManagedTreeItem("ListColor");
            colorItem.setValue("Color", item.ColorColor);
            colorItem.setValue("Caption", item.Caption);
            return colorItem;
        }

        /// <summary>
        ///     Load a Color from a ManagedTreeItem
        /// </summary>
        /// <param name="t">ManagedTreeItem</param>
        /// <returns>Color item made from the ManagedTreeItem or null</returns>
        /// <exception cref="ItemLoadException">If The Item doesn't contain a Color or Caption value</exception>
        protected override EnumColor LoadItem(ManagedTreeItem t)
        {
            // Children with another name are skipped quietly; a missing Color or Caption stops the
            // load.
            if (!t.Name.Equals("ListColor"))
                return null;
            if (!t.hasValue<Color>("Color"))
                throw ItemLoadException.UnableToLoadIn("Color", "Item", "ColorItemList");
            if (!t.hasValue<string>("Caption"))
                throw ItemLoadException.UnableToLoadIn("Caption", "Item", "ColorItemList");
            // ItemsCount is read before addObject appends this item, so it is this item's future
            // index, for example 2 when two colours are already loaded.
            EnumColor result = EnumColor.FromColor(t.getValue<Color>("Color"), null, t.getValue<string>("Caption"), ItemsCount);
            return result;
        }
    }
}
