using System;

namespace org.symefen.lumos.Kernel.Messaging.Message {
    /// <summary>
    /// Entries of an entry container (a scene or preset) were added or removed, or its settings
    /// changed.
    /// </summary>
    [Serializable]
    public class EntryContainerChangedMessage : AbstractChangedMessage {
        public EntryContainerChangedMessage(string containerID, EChangeType type) : this(containerID, type, null, null) {
        }

        public EntryContainerChangedMessage(string containerID, EChangeType type, int[] indexes, string[] ids) : base(type) {
            ContainerID = containerID;
            Indexes = indexes;
            IDs = ids;
        }

        public string ContainerID { get; private set; }
        public int[] Indexes { get; private set; }
        public string[] IDs { get; private set; }
    }
}
