namespace org.symefen.lumos.Kernel.Scene.Trigger
{
    /// <summary>
    /// How a trigger's value is read and shown: NONE, a GO, a FOLLOW, SECONDs to wait, a SCENE
    /// based time, a real-time clock (RTC) or a TimeCode.
    /// </summary>
    public enum ETriggerStyle
    {
        NONE = 0,
        GO,
        FOLLOW,
        SECOND,
        SCENE,
        RTC,
        TimeCode
    }
}
