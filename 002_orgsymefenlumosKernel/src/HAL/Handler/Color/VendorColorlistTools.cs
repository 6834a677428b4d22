using System;
using System.Linq;
using LumosLIB.Tools;
using org.symefen.lumos.Kernel.HAL.Lists;
using org.symefen.lumos.Kernel.PropertyType;

namespace org.symefen.lumos.Kernel.HAL.Handler.Color
{
    /// <summary>
    /// Resolves colour names of the form "list/caption" (e.g. "Filters/Deep Blue") against the
    /// colour lists of the ItemListManager, so a wheel slot can name a colour of a vendor list.
    /// </summary>
    public static class VendorColorlistTools
    {
        /// <summary>
        /// Returns the colour of that list with that caption (both without regard to case), or null
        /// when the name has no list part or nothing matches.
        /// </summary>
        public static EnumColor LookupColor(string name)
        {
            if (string.IsNullOrWhiteSpace(name)) return null;
            int sep = name.IndexOf('/');
            if (sep <= 0 || sep == name.Length - 1) return null;
            string listName = name.Substring(0, sep).Trim();
            string caption = name.Substring(sep + 1).Trim();

            var list = ItemListManager.getInstance().ItemLists
                .FirstOrDefault(c => c.ItemType == typeof(EnumColor) && LumosTools.EqualsIgnoreCase(c.Name, listName, true));
            if (list == null) return null;
            return list.Items.OfType<EnumColor>().FirstOrDefault(c => LumosTools.EqualsIgnoreCase(c.Caption, caption, true));
        }
    }
}
