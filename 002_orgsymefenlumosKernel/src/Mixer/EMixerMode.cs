namespace org.symefen.lumos.Kernel.Mixer
{
    public enum EMixerMode
    {
    }
}
