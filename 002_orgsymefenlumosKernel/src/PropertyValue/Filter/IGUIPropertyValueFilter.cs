using org.symefen.lumos.Kernel.PropertyValue.Attachable;

namespace org.symefen.lumos.Kernel.PropertyValue.Filter
{
    /// <summary>
    /// A value filter as the GUI sees it.
    /// </summary>
    public interface IGUIPropertyValueFilter : IGUIPropertyAttachable
    {
    }
}
