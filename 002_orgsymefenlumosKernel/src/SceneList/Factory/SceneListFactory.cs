using System;

namespace org.symefen.lumos.Kernel.SceneList.Factory
{
    public static class SceneListFactory
    {
        public static ISceneList CreateSceneList(ISceneListConfiguration config = null)
        {
            // Each call gets a fresh GUID string as id, so lists created this way never share an
            // id.
            return CreateSceneList(Guid.NewGuid().ToString(), config);
        }

        /// <summary>
        /// Creates a new scene list - runs a "new" operation! No need to call "new" manually.
        /// </summary>
        /// <param name="id">the id that should be used for the scene list</param>
        /// <param name="config">The scene list configuration</param>
        /// <returns>the newly created scene list</returns>
        public static ISceneList CreateSceneList(string id, ISceneListConfiguration config = null)
        {
            // Only a SceneListConfiguration is passed on; any other ISceneListConfiguration, like
            // null, gives a list built without configuration.
            return config is SceneListConfiguration ? new SceneList(id, config as SceneListConfiguration) : new SceneList(id);
        }
    }
}
