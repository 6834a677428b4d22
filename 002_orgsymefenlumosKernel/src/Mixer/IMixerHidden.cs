/*
 * Internal mixer contract for destroying a mixable, given a disposing flag.
 */
namespace org.symefen.lumos.Kernel.Mixer
{
    internal interface IMixerHidden
    {
        void destroyMixable(IMixable mixable, bool disposing);
    }
}
