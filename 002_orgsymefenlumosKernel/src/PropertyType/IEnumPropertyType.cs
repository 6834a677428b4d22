using System.Collections.ObjectModel;

namespace org.symefen.lumos.Kernel.PropertyType
{
    /// <summary>
    /// A property type whose values come from a fixed or runtime-changeable list.
    /// </summary>
    public interface IEnumPropertyType : IPropertyType
    {
        /// <summary>
        /// All enum values.
        /// </summary>
        ReadOnlyCollection<IEnumObject> EnumValues { get; }

        /// <summary>
        /// True if this enum has a index-pointing image list.
        /// </summary>
        bool SupportsImageList { get; }

        /// <summary>
        /// Whether this property type has fixed enum values or if they can be changed at runtime.
        /// </summary>
        bool FixedEnumValues { get; }
    }
}
