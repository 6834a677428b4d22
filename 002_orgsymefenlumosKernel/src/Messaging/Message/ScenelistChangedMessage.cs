using System;

namespace org.symefen.lumos.Kernel.Messaging.Message {
    /// <summary>
    /// A scene list or its scenes changed; for inserted, deleted or moved scenes Index (and
    /// SourceIndex for a move) tell where.
    /// </summary>
    [Serializable]
    public class ScenelistChangedMessage : AbstractChangedMessage {
        public ScenelistChangedMessage(string scenelistID) : this(scenelistID, EChangeType.COMPLETE_CHANGE) {
        }

        public ScenelistChangedMessage(string scenelistID, EChangeType type) : this(scenelistID, type, -1, null, null) {
        }

        public ScenelistChangedMessage(string scenelistID, EChangeType type, int index, int? sourceIndex, string sceneID) : base(type) {
            ScenelistID = scenelistID;
            Index = index;
            SourceIndex = sourceIndex;
            SceneID = sceneID;
        }

        public string ScenelistID { get; private set; }
        public int Index { get; private set; }
        public int? SourceIndex { get; private set; }
        public string SceneID { get; private set; }
    }
}
