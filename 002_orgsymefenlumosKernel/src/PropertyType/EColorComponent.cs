namespace org.symefen.lumos.Kernel.PropertyType
{
    /// <summary>
    /// The nine colour components; the value is also the component's slot in the full colour
    /// vector (R, G, B, C, M, Y, H, S, V).
    /// </summary>
    public enum EColorComponent
    {
        RED = 0,
        GREEN = 1,
        BLUE = 2,
        CYAN = 3,
        MAGENTA = 4,
        YELLOW = 5,
        HUE = 6,
        SATURATION = 7,
        VALUE = 8,

        Red = RED,
        Green = GREEN,
        Blue = BLUE,
        Cyan = CYAN,
        Magenta = MAGENTA,
        Yellow = YELLOW,
        Hue = HUE,
        Saturation = SATURATION,
        Value = VALUE
    }
}
