namespace org.symefen.lumos.Kernel.PropertyType
{
    /// <summary>
    /// A composed property value whose parts can be read and written by sub-property name and
    /// which is copied through Clone so holders never share a mutable instance.
    /// </summary>
    public interface ILumosValue
    {
        object Clone();

        /// <summary>
        /// The part named like the sub-property, or null if this value has no such part.
        /// </summary>
        object GetSubValue(string subName);

        /// <summary>
        /// Returns true if the part exists and was changed.
        /// </summary>
        bool SetSubValue(string subName, object value);
    }
}
