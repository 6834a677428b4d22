using LumosLIB.Tools;

namespace org.symefen.lumos.Kernel.HAL.Handler.Color
{
    /// <summary>
    /// How an extra colour channel (amber, lime, ...) is mixed from RGB (see RGBPlusLogic).
    /// WHITE_ONLY pins white channels, which the RGBW logic drives.
    /// </summary>
    [ParameterName("AutomixMode")]
    public enum ERGBPlusLogicHandling
    {
        NONE,
        ADD,
        ONLY,
        WHITE_ONLY
    }
}
