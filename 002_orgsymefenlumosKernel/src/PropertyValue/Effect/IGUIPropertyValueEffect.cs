using org.symefen.lumos.Kernel.PropertyValue.Attachable;

namespace org.symefen.lumos.Kernel.PropertyValue.Effect
{
    /// <summary>
    /// An effect as the GUI sees it.
    /// </summary>
    public interface IGUIPropertyValueEffect : IGUIPropertyAttachable
    {
    }
}
