namespace org.symefen.lumos.Kernel.SceneList.Bypass
{
    /// <summary>
    /// Which of a scene's wait fields was written last.
    /// </summary>
    public enum ESceneWaitField
    {
        MS_TO_WAIT = 0,
        WAIT_TEXT
    }
}
