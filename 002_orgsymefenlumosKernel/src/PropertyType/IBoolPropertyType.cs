namespace org.symefen.lumos.Kernel.PropertyType
{
    /// <summary>
    /// A property type with display texts for its two states.
    /// </summary>
    public interface IBoolPropertyType : IPropertyType
    { 
        /// <summary>
        /// The text for true.
        /// </summary>
        string TrueText { get; }

        /// <summary>
        /// The text for false.
        /// </summary>
        string FalseText { get; }

        /// <summary>
        /// True if this property is a bool property.
        /// </summary>
        bool IsBoolEnabled { get; }
    }
}
