using LumosLIB.Tools;

namespace org.symefen.lumos.Kernel.Scene.Trigger
{
    /// <summary>
    /// When a scene list renews its LTP priority: NONE keeps it from the list's start, START
    /// renews it with every scene started.
    /// </summary>
    [ParameterName("SourceForLTPPriority")]
    public enum ELastUsedUpdate
    {
        NONE = 0,
        START
    }
}
