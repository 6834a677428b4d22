using org.symefen.lumos.Kernel.Audio;
using org.symefen.lumos.Kernel.GUISession;
using org.symefen.lumos.Kernel.Scene.Entry;
using org.symefen.lumos.Kernel.DeviceProperties;
using org.symefen.lumos.Kernel.Devices;

namespace org.symefen.lumos.Kernel.Scene
{
    /// <summary>
    /// Factory class to create scene instances.
    /// </summary>
    public static class SceneFactory
    {
        private const string PRESET_TYPE = "PresetType";
        private const string SCENELIST_TYPE = "ScenelistType";
        private const string ACTION_TYPE = "ActionType";
        private const string AUDIO_TYPE = "AudioType";

        /// <summary>
        /// Creates a scene instance.
        /// </summary>
        /// <param name="id">If not null the scene will get the given id. Default the id will be generated.</param>
        public static IScene CreateScene(string id = null)
        {
            // A new GUID is used only when no id is given, so existing ids are kept as they are
            // when scenes are loaded again.
            if (id == null)
                id = System.Guid.NewGuid().ToString();
            return new Scene(id);
        }

        /// <summary>
        /// Creates a preset scene instance.
        /// </summary>
        /// <param name="id">If not null the scene will get the given id. Default the id will be generated.</param>
        public static IPresetScene CreatePresetScene(string id = null)
        {
            if (id == null)
                id = System.Guid.NewGuid().ToString();
            return new PresetScene(id);
        }

        /// <summary>
        /// Creates a action scene instance.
        /// </summary>
        /// <param name="id">If not null the scene will get the given id. Default the id will be generated.</param>
        public static IActionScene CreateActionScene(string id = null)
        {
            if (id == null)
                id = System.Guid.NewGuid().ToString();
            return null;
        }

        /// <summary>
        /// Creates a scenelist scene instance.
        /// </summary>
        /// <param name="id">If not null the scene will get the given id. Default the id will be generated.</param>
        public static IScenelistScene CreateScenelistScene(string id = null)
        {
            if (id == null)
                id = System.Guid.NewGuid().ToString();
            return new ScenelistScene(id);
        }

        /// <summary>
        /// Creates a audio scene instance.
        /// </summary>
        public static IAudioScene CreateAudioScene()
        {
            return CreateAudioScene(System.Guid.NewGuid().ToString());
        }

        
        public static IAudioScene CreateAudioScene(string id)
        {
            return new AudioScene(id);
        }

        /// <summary>
        /// An empty or unknown type falls back to a plain scene; the action type currently yields
        /// null from CreateActionScene.
        /// </summary>
        internal static IScene CreateSceneByType(string sceneType, string id)
        {
            if (!string.IsNullOrEmpty(sceneType))
            {
                switch (sceneType)
                {
                    case PRESET_TYPE:
                        return CreatePresetScene(id);
                    case SCENELIST_TYPE:
                        return CreateScenelistScene(id);
                    case ACTION_TYPE:
                        return CreateActionScene(id);
                    case AUDIO_TYPE:
                        return CreateAudioScene(id);
                }
            }
            return CreateScene(id);
        }

        /// <summary>
        /// These type strings have to match the constants that CreateSceneByType switches on, or a
        /// scene will not come back as the same type; a plain scene maps to null.
        /// </summary>
        internal static string GetTypeByScene(IScene s)
        {
            if (s is IPresetScene)
                return PRESET_TYPE;
            else if (s is IScenelistScene)
                return SCENELIST_TYPE;
            else if (s is IActionScene)
                return ACTION_TYPE;
            else if (s is IAudioScene)
                return AUDIO_TYPE;
            else
                return null;
        }
    }
}
