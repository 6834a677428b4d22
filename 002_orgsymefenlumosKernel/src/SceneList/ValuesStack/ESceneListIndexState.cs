namespace org.symefen.lumos.Kernel.SceneList.ValuesStack
{
    /// <summary>
    /// State of a scene list's (next) index.
    /// </summary>
    public enum ESceneListIndexState
    {
        INCALCULABLE = 0,
        VALID,
        FINISHED
    }
}
