namespace org.symefen.lumos.Kernel.GUISession
{
    /// <summary>
    /// Which column a programmer state shows; anything but FADE and DELAY shows the values.
    /// </summary>
    public enum EViewMode
    {
        VALUE = 0,
        FADE,
        DELAY,
        OPERATING,
        Full
    }
}
