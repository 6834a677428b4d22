namespace org.symefen.lumos.Kernel.GUISession
{
    /// <summary>
    /// Who receives data sent between sessions when no destination is named.
    /// </summary>
    public enum ESessionDataTransportType
    {
        ALL_OTHERS = 0,
        ALL
    }
}
