namespace org.symefen.lumos.Kernel.Devices
{
    public static class DeviceGroupConstants
    {
    }
}
