namespace org.symefen.lumos.Kernel.DMX.Filter
{
    public class UniverseEnumeratorFactory
    {
    }
}
