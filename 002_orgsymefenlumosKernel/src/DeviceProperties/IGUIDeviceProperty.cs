namespace org.symefen.lumos.Kernel.DeviceProperties
{
    public interface IGUIDeviceProperty
    {
    }
}
