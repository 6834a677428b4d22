namespace org.symefen.lumos.Kernel.DeviceProperties.SubProperties
{
    public interface IGUIDeviceSubProperty
    {
    }
}
