namespace org.symefen.lumos.Kernel.Devices
{
    public enum EDeviceDisplayType
    {
    }
}
