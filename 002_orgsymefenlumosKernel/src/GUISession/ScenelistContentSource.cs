/*
 * Offers one scene within a scene list as a target that a session's programmer content can be
 * written into. The constructor subscribes to scene list change messages and sets Valid from
 * whether the scene can be found. Removal of the list clears Valid, as does a scene-changed
 * message naming this scene. Update looks the scene up again on each call and does not consult
 * Valid. Dispose unsubscribes the handler.
 */
using LumosLIB.GUI;
using LumosLIB.GUI.Windows;
using LumosLIB.GUI.Windows.Programmer;
using org.symefen.lumos.Kernel;
using org.symefen.lumos.Kernel.Command;
using org.symefen.lumos.Kernel.Messaging.Message;
using org.symefen.lumos.Kernel.Project;
using org.symefen.lumos.Kernel.Scene;
using org.symefen.lumos.Kernel.Scene.Preset;
using org.symefen.lumos.Kernel.SceneList;
using System;

namespace org.symefen.lumos.Kernel.GUISession
{
    public class ScenelistContentSource : AbstractContentSource
    {
        public readonly string ScenelistID;

        public readonly string SceneID;

        public ScenelistContentSource(string scenelistId, string sceneId)
        {
            ScenelistID = scenelistId;
            SceneID = sceneId;

            SceneListManager scenelistManager = (SceneListManager)SceneListManager.getInstance();
            scenelistManager.SceneListChanged += SceneListManager_OnSceneListChanged;

            Valid = GetSourceScene() != null;
        }

        public override void Update(string sessionName, ProgrammerFilterPredicate predicate)
        {
            // Resolving the scene on each call hands the command the scene's index as it stands
            // now, while the source stores only the scene ID.
            IScene sourceScene = GetSourceScene();

            // A missing list or scene makes Update return quietly without running any command.
            if (sourceScene == null)
            {
                return;
            }

            ICommand command = CommandManager.getInstance().getCommandInstance("Kernel", "replaceWithProgrammerSceneAt");
            command.execute(sessionName, ScenelistID, sourceScene.SceneIndex, predicate);
        }

        private IScene GetSourceScene()
        {
            ISceneList list = SceneListManager.getInstance().GetSceneListByID(ScenelistID);

            // A missing list gives null, and otherwise the list's indexer looks the scene up by
            // its ID.
            return list != null ? list[SceneID] : null;
        }

        private void SceneListManager_OnSceneListChanged(IMessage message)
        {
            // The cast expects every message on this event to be a ScenelistChangedMessage, and
            // messages for other lists are ignored.
            ScenelistChangedMessage msg = (ScenelistChangedMessage)message;

            if (!msg.ScenelistID.Equals(ScenelistID))
            {
                return;
            }
            // Removing the whole list invalidates the source for any scene, but a scene change
            // counts only when it names this SceneID.
            if (msg.Type == ScenelistChangedMessage.EChangeType.REMOVED
                || (msg.Type == ScenelistChangedMessage.EChangeType.SCENE_CHANGED && msg.SceneID.Equals(SceneID))
                )
            {
                Valid = false;
            }
        }

        protected override void Dispose(bool disposing)
        {
            base.Dispose(disposing);

            // Any error while detaching is caught here, so it does not escape Dispose.
            try
            {
                SceneListManager scenelistManager = (SceneListManager)SceneListManager.getInstance();
                scenelistManager.SceneListChanged -= SceneListManager_OnSceneListChanged;
            }
            catch
            {
            }
        }
    }
}
