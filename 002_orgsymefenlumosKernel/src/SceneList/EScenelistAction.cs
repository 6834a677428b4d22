namespace org.symefen.lumos.Kernel.SceneList
{
    /// <summary>
    /// What a scene list scene does with its target list.
    /// </summary>
    public enum EScenelistAction
    {
        GO = 0,
        GO_BACK,
        PAUSE,
        PLAY,
        STOP,
        RELEASE
    }
}
