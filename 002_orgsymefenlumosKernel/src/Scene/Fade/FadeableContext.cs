/*
 * Holds a DelayRemove flag that is fixed when the context is created.
 */
namespace org.symefen.lumos.Kernel.Scene.Fade
{
    public class FadeableContext
    {
        public readonly bool DelayRemove;
        public FadeableContext(bool delayRemove)
        {
            DelayRemove = delayRemove;
        }
    }
}
