namespace org.symefen.lumos.Kernel.Beat
{
    public static class TimeTools
    {
    }
}
