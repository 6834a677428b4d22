namespace org.symefen.lumos.Kernel.PropertyType
{
    /// <summary>
    /// Read side of a property type as the GUI sees it: the value and the descriptors of the type
    /// and its parts.
    /// </summary>
    public interface IGUIPropertyType
    {
        object Value { get; }

        PropertyTypeDescriptor getTypeDescriptor(bool relative = false);

        PropertyTypeDescriptor getSubTypeDescriptor(bool relative, string subName);
    }
}
