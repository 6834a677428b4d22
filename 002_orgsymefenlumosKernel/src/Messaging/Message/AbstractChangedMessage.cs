using System;

namespace org.symefen.lumos.Kernel.Messaging.Message {
    /// <summary>
    /// A message that an item was added, removed or changed.
    /// </summary>
    [Serializable]
    public abstract class AbstractChangedMessage : AbstractMessage {
        /// <summary>
        /// What happened to the item. Several names stand for the same change.
        /// </summary>
        public enum EChangeType {
            ADDED,
            ADD = ADDED,
            Add = ADDED,
            Added = ADDED,
            NEW = ADDED,
            Insert = ADDED,
            INSERTION = ADDED,
            ITEM_ADDED = ADDED,
            REMOVED,
            REMOVE = REMOVED,
            Remove = REMOVED,
            Removed = REMOVED,
            Delete = REMOVED,
            DELETION = REMOVED,
            REMOVED_ID = REMOVED,
            ITEM_REMOVED = REMOVED,
            CHANGED,
            CHANGE = CHANGED,
            Changed = CHANGED,
            Modified = CHANGED,
            MODIFIED = CHANGED,
            PROPERTY = CHANGED,
            PROPERTY_CHANGED = CHANGED,
            SETTINGS = CHANGED,
            /// <summary>
            /// The item changed as a whole.
            /// </summary>
            COMPLETE_CHANGE,
            RENAMED,
            NAME_CHANGED = RENAMED,
            NUMBER_CHANGED,
            /// <summary>
            /// An item was moved within its list.
            /// </summary>
            MOVING,
            SCENE_ADDED_OR_DELETED,
            SCENE_CHANGED,
            SCENELIST_REMOVED,
            CUELIST_REMOVED = SCENELIST_REMOVED,
            /// <summary>
            /// The saved tree of the item was added or removed.
            /// </summary>
            METADATATREE_INSERTED,
            METADATATREE_REMOVED,
            START,
            STOP,
            Mute,
            IsReleasing,
            Intensity,
            FadeChanged,
            DelayChanged
        }

        protected AbstractChangedMessage(EChangeType type) {
            Type = type;
        }

        public EChangeType Type { get; private set; }
    }
}
