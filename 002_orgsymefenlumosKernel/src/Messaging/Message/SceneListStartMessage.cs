/*
 * Reports that a scene list started; it carries only the list's ID and keeps its own UniqueID.
 */
using System;

namespace org.symefen.lumos.Kernel.Messaging.Message {
    /// <summary>
    /// A scene list started.
    /// </summary>
    [Serializable]
    public class SceneListStartMessage : AbstractMessage {
        public SceneListStartMessage(string sceneListID) {
            SceneListID = sceneListID;
        }

        public string SceneListID { get; private set; }
    }
}
