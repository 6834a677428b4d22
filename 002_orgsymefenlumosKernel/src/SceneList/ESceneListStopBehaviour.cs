namespace org.symefen.lumos.Kernel.SceneList
{
    /// <summary>
    /// What a scene list group does with its other lists when one of them stops.
    /// </summary>
    public enum ESceneListStopBehaviour
    {
        None = 0,
        StopOthers
    }
}
