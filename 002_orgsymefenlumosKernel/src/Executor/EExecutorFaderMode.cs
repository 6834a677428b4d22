using LumosLIB.Tools;

namespace org.symefen.lumos.Kernel.Executor
{
    /// <summary>
    /// What an executor's fader drives on its scene list.
    /// </summary>
    [ParameterName("FaderMode")]
    public enum EExecutorFaderMode
    {
        NONE = 0,
        INTENSITY,
        FADE_TIME,
        SPEED_TIME,
        DIMMER,
        SPEED
    }
}
