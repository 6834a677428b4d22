namespace org.symefen.lumos.Kernel.Mixer
{
    /// <summary>
    /// How the values of several sources for one property are combined: by register priority and
    /// age only (NONE/Priority), highest (HTP) or lowest (LTP) value wins. DISABLED asks for the
    /// plain stack value without mode handling.
    /// </summary>
    public enum EMixerMode
    {
        NONE = 0,
        Priority = NONE,
        HTP = 1,
        LTP = 2,
        DISABLED = -1
    }
}
