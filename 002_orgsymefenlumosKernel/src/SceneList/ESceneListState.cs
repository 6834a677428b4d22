namespace org.symefen.lumos.Kernel.SceneList
{
    /// <summary>
    /// Run state of a scene list. The list itself sets STOPPED, PLAYING and PAUSED; the other
    /// names are the ones some callers read for the same states.
    /// </summary>
    public enum ESceneListState
    {
        STOPPED = 0,
        PLAYING = 1,
        PAUSED = 2,

        STARTED = PLAYING,
        RUNNING = PLAYING,
        PAUSING = PAUSED,
        SHUTDOWN = STOPPED,
        STATE_STOPPED = STOPPED,
        STATE_RUNNING = PLAYING,
        STATE_PAUSED = PAUSED
    }
}
