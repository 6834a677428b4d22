using System;

namespace org.symefen.lumos.Kernel.Messaging.Message {
    /// <summary>
    /// An item list (colors, gobos, positions) was added, removed or changed.
    /// </summary>
    [Serializable]
    public class ItemListChangedMessage : AbstractChangedMessage {
        public ItemListChangedMessage(string itemListID, EChangeType type) : base(type) {
            ItemListID = itemListID;
        }

        public string ItemListID { get; private set; }
    }
}
