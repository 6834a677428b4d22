namespace org.symefen.lumos.Kernel.Parameter
{
    public class Parameter
    {
    }
}
