namespace org.symefen.lumos.Kernel.Master
{
    public interface IBeatProvider
    {
    }
}
