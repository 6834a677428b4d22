namespace org.symefen.lumos.Kernel.Electricity
{
    public class PowerSource
    {
    }
}
