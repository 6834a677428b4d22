/*
 * Builds the kernel's own item lists for the ItemListManager, either new from metadata or rebuilt
 * from a saved managed tree node. Both public paths go through CreateItemList, which maps a type
 * string to a color, gobo or position list and returns null for anything else, so each caller
 * turns that null into a NotSupportedException.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using org.symefen.lumos.Kernel.Exceptions;
using org.symefen.lumos.Kernel.Resource;
using org.symefen.lumos.Kernel.Run;

namespace org.symefen.lumos.Kernel.HAL.Lists.Factory
{
    //List-Factory der Lumos-AbstractKernel
    class KernelItemListFactory : IItemListFactory
    {

        public IItemList createNewInstance(ItemListMetadata m)
        {
            IItemList itemList = CreateItemList(m.Type);
            if (itemList != null) return itemList;
            throw new NotSupportedException("Unable to create a List for Type: " + m.Type);
        }

        public IItemList createSavedInstance(ManagedTreeItem item, LumosIOContext context)
        {
            // Reads the stored ID so the rebuilt list keeps it; a null or empty value throws
            // ItemLoadException before any list is built.
            string id = item.getValue<string>("ID");
            if (String.IsNullOrEmpty(id))
                throw ItemLoadException.UnableToLoad("ID", "ItemList");
            // The node name serves as the type, matching ItemListManager's SaveItem, which names
            // each node after the list's ListType.
            IItemList itemList = CreateItemList(item.Name,id);
            if (itemList != null)
            {
                ((ILumosSaveable)itemList).loadFromManagedTree(item, context);
                return itemList;
            }
            throw new NotSupportedException("Unable to create a List for Type: " + item.Name);
        }

        /// <summary>
        /// A null id means a fresh list, which gets a new GUID string, while saved lists pass their
        /// stored ID. Types are compared with Equals, so matching is exact and case-sensitive.
        /// </summary>
        private IItemList CreateItemList(string type, string id = null)
        {
            if (Equals(type, ColorItemList.COLORLIST_TYPE)) return new ColorItemList(id ?? Guid.NewGuid().ToString());
            if (Equals(type, GoboItemList.GOBOLIST_TYPE)) return new GoboItemList(id ?? Guid.NewGuid().ToString());
            if (Equals(type, PositionItemList.POSITIONLIST_TYPE))
                return new PositionItemList(id ?? Guid.NewGuid().ToString());
            return null;
        }

        public ReadOnlyCollection<ItemListMetadata> AvailableLists
        {
            get
            {
                List<ItemListMetadata> ret;
                // ItemListManager builds this factory's registration key from these types, so
                // getFactoryByTypename routes only the types listed here to it. Each call returns
                // a new collection.
                ret = new List<ItemListMetadata>
                {
                    new ItemListMetadata(ColorItemList.COLORLIST_TYPE),
                    new ItemListMetadata(GoboItemList.GOBOLIST_TYPE)
                };
                return ret.AsReadOnly();
            }
        }
    }
}
