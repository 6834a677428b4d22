namespace org.symefen.lumos.Kernel.SceneList
{
    /// <summary>
    /// What a scene list group does with its other lists when one of them starts.
    /// </summary>
    public enum ESceneListStartBehaviour
    {
        None = 0,
        StopOthers,
        PlayOthers
    }
}
