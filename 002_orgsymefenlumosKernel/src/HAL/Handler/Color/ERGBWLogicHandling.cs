using LumosLIB.Tools;

namespace org.symefen.lumos.Kernel.HAL.Handler.Color
{
    /// <summary>
    /// How a true white channel is mixed from RGB (see RGBWLogic). ADD and ONLY are the short
    /// names of ADD_W and ONLY_W, normal is NONE.
    /// </summary>
    [ParameterName("WhiteAutomixMode")]
    public enum ERGBWLogicHandling
    {
        NONE = 0,
        ADD_W = 1,
        ONLY_W = 2,
        AUTOMIX_SIMPLE_OFFSET = 3,
        ADD = ADD_W,
        ONLY = ONLY_W,
        normal = NONE
    }
}
