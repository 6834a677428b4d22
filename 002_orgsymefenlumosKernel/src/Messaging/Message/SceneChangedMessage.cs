using System;

namespace org.symefen.lumos.Kernel.Messaging.Message {
    /// <summary>
    /// The current and next scene of a scene list changed; the times are those of the next scene.
    /// </summary>
    [Serializable]
    public class SceneChangedMessage : AbstractMessage {
        public SceneChangedMessage(string sceneListID, int sceneIndex, int nextSceneIndex, long nextFadeTime, long nextDelayTime, long nextDuration) {
            SceneListID = sceneListID;
            SceneIndex = sceneIndex;
            NextSceneIndex = nextSceneIndex;
            NextFadeTime = nextFadeTime;
            NextDelayTime = nextDelayTime;
            NextDuration = nextDuration;
        }

        public string SceneListID { get; private set; }
        public int SceneIndex { get; private set; }
        public int NextSceneIndex { get; private set; }
        public long NextFadeTime { get; private set; }
        public long NextDelayTime { get; private set; }
        public long NextDuration { get; private set; }
    }
}
