using System;
using org.symefen.lumos.Kernel.Scene;

namespace org.symefen.lumos.Kernel.SceneList.ValuesStack
{
    /// <summary>
    /// Tells that a scene list passed over a scene without playing it.
    /// </summary>
    public class SceneBypassedEventArgs : EventArgs
    {
        public readonly string SceneID;
        public readonly int SceneIndex;
        public readonly ESceneBypassedType BypassedType;

        public SceneBypassedEventArgs(string sceneId, int sceneIndex, ESceneBypassedType bypassedType)
        {
            SceneID = sceneId;
            SceneIndex = sceneIndex;
            BypassedType = bypassedType;
        }
    }
}
