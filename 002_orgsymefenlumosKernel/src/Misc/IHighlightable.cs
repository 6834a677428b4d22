/*
 * Contract for objects that can highlight themselves into a given mixer register.
 */
using org.symefen.lumos.Kernel.Mixer.Register;

namespace org.symefen.lumos.Kernel.Misc
{
    public interface IHighlightable
    {
        void highlight(IMixerRegister targetRegister);
    }
}
