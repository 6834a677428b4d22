using System;

namespace org.symefen.lumos.Kernel.Messaging.Message {
    /// <summary>
    /// A scene list stopped; Finished tells whether it ran through its last scene.
    /// </summary>
    [Serializable]
    public class SceneListStopMessage : AbstractMessage {
        public SceneListStopMessage(string sceneListID, bool finished) {
            SceneListID = sceneListID;
            Finished = finished;
        }

        public string SceneListID { get; private set; }
        public bool Finished { get; private set; }
    }
}
