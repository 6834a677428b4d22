/*
 * Declares a factory that creates item lists new from ItemListMetadata or from a saved
 * ManagedTreeItem, and lists the metadata it offers.
 */
using org.symefen.lumos.Kernel.Resource;
using System.Collections.ObjectModel;

namespace org.symefen.lumos.Kernel.HAL.Lists.Factory
{
   public interface IItemListFactory
   {
      IItemList createNewInstance(ItemListMetadata m);
        IItemList createSavedInstance(ManagedTreeItem item, LumosIOContext context);
        ReadOnlyCollection<ItemListMetadata> AvailableLists { get; }
   }
}
