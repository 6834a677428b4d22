using System;

namespace org.symefen.lumos.Kernel.Messaging.Message {
    /// <summary>
    /// A scene list group was added, removed or changed.
    /// </summary>
    [Serializable]
    public class ScenelistGroupChangedMessage : AbstractChangedMessage {
        public ScenelistGroupChangedMessage(string groupID, EChangeType type) : base(type) {
            GroupID = groupID;
        }

        public string GroupID { get; private set; }
    }
}
