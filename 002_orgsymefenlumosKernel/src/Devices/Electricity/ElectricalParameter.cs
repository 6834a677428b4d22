namespace org.symefen.lumos.Kernel.Devices.Electricity
{
    public class ElectricalParameter
    {
    }
}
