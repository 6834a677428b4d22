namespace org.symefen.lumos.Kernel.DMX.Filter
{
    public class DMXUniverseArray
    {
    }
}
