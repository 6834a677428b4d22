using System;

namespace org.symefen.lumos.Kernel.Messaging.Message {
    /// <summary>
    /// An entry (a property value of a group) of a scene or the programmer changed.
    /// </summary>
    [Serializable]
    public class SceneEntryChangedMessage : AbstractChangedMessage {
        public SceneEntryChangedMessage(string entryID, string propertyID, string groupID, EChangeType type) : base(type) {
            EntryID = entryID;
            PropertyID = propertyID;
            GroupID = groupID;
        }

        public string EntryID { get; private set; }
        public string PropertyID { get; private set; }
        public string GroupID { get; private set; }
    }
}
