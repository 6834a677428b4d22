namespace org.symefen.lumos.Kernel.PropertyType
{
    /// <summary>
    /// A property type with optional absolute and relative bounds; null means no bound on that
    /// side.
    /// </summary>
    public interface IBoundedPropertyType : IPropertyType
    {
        /// <summary>
        /// This value must only be checked from the value source
        /// </summary>
        bool CheckBounds { get; }

        /// <summary>
        /// The upper bound. If not specified, null is returned.
        /// </summary>
        object UpperBound { get; }

        /// <summary>
        /// The lower bound. If not specified, null is returned.
        /// </summary>
        object LowerBound { get; }

        /// <summary>
        /// The upper bound in percent from 0.0 to 1.0. If not specified, null is returned.
        /// </summary>
        object RelativeUpperBound { get; }

        /// <summary>
        /// The lower bound in percent from 0.0 to 1.0. If not specified, null is returned.
        /// </summary>
        object RelativeLowerBound { get; }

        /// <summary>
        /// True if the Value can be null and no constraint should be applied for the lower bound (used for percernt values for example).
        /// </summary>
        bool CanBeEmpty { get; }
    }
}
