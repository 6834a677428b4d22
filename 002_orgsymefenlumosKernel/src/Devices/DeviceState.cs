namespace org.symefen.lumos.Kernel.Devices
{
    public class DeviceState
    {
    }
}
