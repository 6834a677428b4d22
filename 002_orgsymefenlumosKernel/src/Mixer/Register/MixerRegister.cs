namespace org.symefen.lumos.Kernel.Mixer.Register
{
    public class MixerRegister
    {
    }
}
