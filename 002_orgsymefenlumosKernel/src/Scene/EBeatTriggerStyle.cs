namespace org.symefen.lumos.Kernel.Scene
{
    /// <summary>
    /// How a beat moves a realtime timestamp: BEAT_OFF runs in real time only, Static ignores
    /// beats, Hold adds a second per beat, Fade spreads a second over the next second, TOGGLE
    /// lets the scene list switch the timestamp.
    /// </summary>
    public enum EBeatTriggerStyle
    {
        BEAT_OFF = 0,
        Static,
        Hold,
        Fade,
        TOGGLE
    }
}
