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
    /// Class for a List of Gobos, returns also the Possible Items
    /// </summary>
    internal class GoboItemList : AbstractItemList<Gobo>
    {
        /// <summary>
        /// Translation-Key for the List-Name, should not be null
        /// </summary>
        public static readonly string GOBOLIST_TYPE = DummyT._("Gobolist");

        /// <summary>
        /// Default Gobos inside the list if no other one was given in the xml file
        /// </summary>
        public static readonly ReadOnlyCollection<string> DefaultGobos = new List<string>
        {"ICON-001005.png", "ICON-000608.png", "ICON-000801.png", "ICON-000797.png"}.AsReadOnly();

        public GoboItemList(string id) : base(id, GOBOLIST_TYPE)
        {
        }

        /// <summary>
        /// Add the DefaultGobos to the list. If only 4 or less Gobos are inside the
        /// ressources dir, all will be added.
        /// </summary>
        protected override void makeDefaultInternal()
        {
            // The candidate gobos are every picture resource, read from ResourceManager each time
            // this runs.
            List<Gobo> list = PossibleItemsInternal.ToList();
            // When there are four or fewer pictures, every one is added and the named defaults are
            // not consulted.
            if (list.Count <= 4)
            {
                list.ForEach(addObject);
                return;
            }
            int count = 0;
            foreach (string gobo in DefaultGobos)
            {
                // Named defaults that have no matching picture are skipped, and a found one is
                // removed so it cannot be picked twice.
                int pos = list.FindIndex(c => c.GoboName == gobo);
                if (pos < 0)
                    continue;
                addObject(list[pos]);
                count++;
                list.RemoveAt(pos);
            }
            // Any of the four slots still free are filled with random remaining pictures, so the
            // default contents of this list can differ from run to run.
            if (count < 4 && list.Count > 0)
            {
                Random r = new Random();
                do
                {
                    int pos = r.Next(list.Count);
                    addObject(list[pos]);
                    list.RemoveAt(pos);
                    count++;
                } while (count < 4 && list.Count > 0);                
            }
        }

        /// <summary>
        /// Possible gobo files from the ressources dir.
        /// </summary>
        public override ReadOnlyCollection<IEnumObject> PossibleItems => PossibleItemsInternal.Cast<IEnumObject>().ToList().AsReadOnly();

        /// <summary>
        /// This is evaluated lazily and calls ResourceManager on every enumeration. The -1 is
        /// passed unchanged to Gobo.FromIconFilename.
        /// </summary>
        private IEnumerable<Gobo> PossibleItemsInternal => ResourceManager.getInstance().allResources(EResourceDataType.Picture).Select(m => Gobo.FromIconFilename(m.Name, -1));

        /// <summary>
        /// Returns a list of all gobos inside this list as <see cref="ResourceReference"/>
        /// </summary>
		public override IEnumerable<ResourceReference> ProjectReferences => Items.Cast<Gobo>().Select(c => new ResourceReference(EResourceDataType.Picture, c.GoboName)).ToList();

        /// <summary>
        /// Return a new empty list with a new ID
        /// </summary>
        /// <returns>The new list</returns>
        protected override IItemList cloneInternal()
        {
            return new GoboItemList(Guid.NewGuid().ToString());
        }

        /// <summary>
        /// Method to clone one Item in the List
        /// </summary>
        /// <param name="org">Item to clone</param>
        /// <returns>Cloned Item</returns>
        protected override Gobo cloneItemInternal(Gobo org)
        {
            // The same Gobo instance is returned, so a cloned list shares items with the original.
            return org;
        }

        /// <summary>
        /// Saves a Gobo from the List Item to the ManagedTreeItem
        /// </summary>
        /// <param name="item">List Item</param>
        /// <returns>ManagedTreeItem of Gobo</returns>
        protected override ManagedTreeItem SaveItem(Gobo item)
        {
            ManagedTreeItem goboItem = new ManagedTreeItem("ListItem");
            // Only the ID is stored; LoadItem treats it as the picture filename.
            goboItem.setValue("ID", item.ID);
            return goboItem;
        }

        /// <summary>
        /// Load a Gobo from a ManagedTreeItem
        /// </summary>
        /// <param name="t">ManagedTreeItem</param>
        /// <returns>Gobo item made from the ManagedTreeItem or null</returns>
        /// <exception cref="ItemLoadException">If The Item doesn't contain a ID value</exception>
		protected override Gobo LoadItem(ManagedTreeItem t)
        {
            if (!t.Name.Equals("ListItem"))
                return null;
            if (!t.hasValue<string>("ID"))
                throw ItemLoadException.UnableToLoadIn("ID", "Gobo", "GoboItemList");
            String filename = t.getValue<string>("ID");
            // An entry whose picture resource no longer exists is dropped without any error.
            if (!ResourceManager.getInstance().existsResource(EResourceDataType.Picture, filename))
                return null;
            return Gobo.FromIconFilename(filename, -1);
        }
    }
}
