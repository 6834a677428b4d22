using System;

namespace org.symefen.lumos.Kernel.Timecode.Tracks
{
    /// <summary>
    /// State flags of a timecode. Play, Break and Stop are requests that its run thread turns
    /// into Run, Paused and Stopped. PLAYING is the name a caller reads for Play.
    /// </summary>
    [Flags]
    public enum ETimecodeState
    {
        None = 0,
        Play = 1,
        Run = 2,
        Break = 4,
        Paused = 8,
        Stop = 16,
        Stopped = 32,
        Locked = 64,
        Disposed = 128,

        PLAYING = Play
    }
}
