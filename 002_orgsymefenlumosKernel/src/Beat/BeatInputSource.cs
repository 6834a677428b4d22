namespace org.symefen.lumos.Kernel.Beat
{
    public class BeatInputSource
    {
    }
}
