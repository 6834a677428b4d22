using LumosLIB.Tools;

namespace org.symefen.lumos.Kernel.SceneList
{
    /// <summary>
    /// What a scene list does when it reaches its last scene.
    /// </summary>
    [ParameterName("PlayMode")]
    public enum ESceneListPlayMode
    {
        NORMAL = 0,
        INFINITE,
        BOUNCE,
        BYRANDOM
    }
}
