namespace org.symefen.lumos.Kernel.Mixer
{
    public interface IValueSource
    {
    }
}
