namespace org.symefen.lumos.Kernel.Timecode
{
    /// <summary>
    /// Time base of a timecode.
    /// </summary>
    public enum ETimecodeTimer
    {
        Timecode = 0,
        FPS30
    }
}
