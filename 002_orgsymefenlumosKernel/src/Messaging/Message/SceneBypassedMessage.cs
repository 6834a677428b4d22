/*
 * Reports that a scene of a scene list was bypassed, with the list, the scene's ID and index, and
 * the kind of bypass.
 */
using System;
using org.symefen.lumos.Kernel.Scene;

namespace org.symefen.lumos.Kernel.Messaging.Message {
    /// <summary>
    /// A scene of a scene list was bypassed.
    /// </summary>
    [Serializable]
    public class SceneBypassedMessage : AbstractMessage {
        /// <summary>
        /// UniqueID is not overridden, so two bypass messages of the same scene stay separate
        /// instead of one replacing the other.
        /// </summary>
        public SceneBypassedMessage(string sceneListID, string sceneID, int sceneIndex, ESceneBypassedType bypassedType) {
            SceneListID = sceneListID;
            SceneID = sceneID;
            SceneIndex = sceneIndex;
            BypassedType = bypassedType;
        }

        public string SceneListID { get; private set; }
        public string SceneID { get; private set; }
        public int SceneIndex { get; private set; }
        public ESceneBypassedType BypassedType { get; private set; }
    }
}
