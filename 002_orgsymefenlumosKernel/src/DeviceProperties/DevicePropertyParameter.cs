namespace org.symefen.lumos.Kernel.DeviceProperties
{
    public class DevicePropertyParameter
    {
    }
}
