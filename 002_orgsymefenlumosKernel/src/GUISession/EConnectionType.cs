namespace org.symefen.lumos.Kernel.GUISession
{
    /// <summary>
    /// How a session's GUI is connected. DIRECT_PROGRAM is the name a program that drives a
    /// session itself (no GUI, like OSC) uses for LOCAL.
    /// </summary>
    public enum EConnectionType
    {
        Disconnected = 0,
        LOCAL,
        NETWORK,
        EMBEDDED,

        DIRECT_PROGRAM = LOCAL
    }
}
