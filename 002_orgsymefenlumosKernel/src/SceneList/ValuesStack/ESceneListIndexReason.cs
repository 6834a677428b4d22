namespace org.symefen.lumos.Kernel.SceneList.ValuesStack
{
    /// <summary>
    /// Why a scene list's next index was set.
    /// </summary>
    public enum ESceneListIndexReason
    {
        START = 0,
        GOTO
    }
}
