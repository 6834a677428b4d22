namespace org.symefen.lumos.Kernel.DMX
{
    public class AbstractDMXInterface
    {
    }
}
