namespace org.symefen.lumos.Kernel.Devices
{
    public interface IGUIDeviceGroup
    {
    }
}
