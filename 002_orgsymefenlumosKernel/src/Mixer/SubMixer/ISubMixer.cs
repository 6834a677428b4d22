/*
 * A mixable that gives access to its sub-registers by string name.
 */
using org.symefen.lumos.Kernel.Mixer.Register;

namespace org.symefen.lumos.Kernel.Mixer.SubMixer
{
    public interface ISubMixer : IMixable
    {
        IMixerRegister getSubRegister(string name);
    }
}
