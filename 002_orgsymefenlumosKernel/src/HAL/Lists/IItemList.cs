/*
 * Declares a saveable item list that raises events when items are added, removed or moved, tracks
 * users by ID string, can be made default and can clone itself.
 */
using org.symefen.lumos.Kernel.Resource;
using System;
using System.Collections.Generic;

namespace org.symefen.lumos.Kernel.HAL.Lists
{
   public interface IItemList : ILumosSaveable, IGUIItemList
   {
      event EventHandler<ListChangedEventArgs> ItemAdded;
      event EventHandler<ListChangedEventArgs> ItemRemoved;
      event EventHandler<ListChangedEventArgs> ItemMoved;

      void makeDefault();

      void addUser(String userId);

      void removeUser(String userId);

      IEnumerable<ResourceReference> ProjectReferences { get; }

      IItemList clone();
   }
}
