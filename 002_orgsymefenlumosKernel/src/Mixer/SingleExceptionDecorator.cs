namespace org.symefen.lumos.Kernel.Mixer
{
    public class SingleExceptionDecorator
    {
    }
}
