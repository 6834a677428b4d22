namespace org.symefen.lumos.Kernel.Devices.Beam
{
    public class DeviceConfig
    {
    }
}
