namespace org.symefen.lumos.Kernel.Devices
{
    /// <summary>
    /// How the GUI draws a device by default (device config "defaultdisplaystyle").
    /// </summary>
    public enum EDeviceDisplayType
    {
        matrix
    }
}
