namespace org.symefen.lumos.Kernel.Devices
{
    public struct DMXAddress
    {
    }
}
