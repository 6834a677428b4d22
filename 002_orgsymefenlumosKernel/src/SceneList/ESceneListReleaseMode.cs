using LumosLIB.Tools;

namespace org.symefen.lumos.Kernel.SceneList
{
    /// <summary>
    /// How a NORMAL scene list releases at its end; NONE (0) keeps the last scene.
    /// </summary>
    [ParameterName("ReleaseMode")]
    public enum ESceneListReleaseMode
    {
        NONE = 0,
        AUTO_RELEASE,
        RELEASE_AT_CYCLE_END
    }
}
