namespace org.symefen.lumos.Kernel.Timecode.Tracks
{
    /// <summary>
    /// Kind of a timecode track. The tracks set Audio, CUELIST and EXECUTOR; the TimecodeManager
    /// creates them by the ...Track names.
    /// </summary>
    public enum ETrackType
    {
        Video = 0,
        Audio,
        CUELIST,
        EXECUTOR,

        AudioTrack = Audio,
        CuelistTrack = CUELIST,
        ExecutorTrack = EXECUTOR
    }
}
