using LumosLIB.Tools;

namespace org.symefen.lumos.Kernel.SceneList
{
    /// <summary>
    /// Where a new cue takes a default from: the last value used in the list, or the list's
    /// configuration. LAST_USED is 0 and falls back to CONFIG while nothing was used yet.
    /// </summary>
    [ParameterName("Source")]
    public enum ESceneListDefaultSource
    {
        LAST_USED = 0,
        CONFIG
    }
}
