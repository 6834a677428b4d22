using System;
using org.symefen.lumos.Kernel.PropertyValue.Attachable;
using org.symefen.lumos.Kernel.Project;
using org.symefen.lumos.Kernel.Resource;

namespace org.symefen.lumos.Kernel.PropertyType
{
    /// <summary>
    /// Base contract for property types: holds a value, converts and trims incoming values, and is
    /// saved as a project item.
    /// </summary>
    public interface IPropertyType : IGUIPropertyType, IComparable<IGUIPropertyType>, ILumosSaveable, IProjectItem
    {
        /// <summary>
        /// Get or set the value of this property type.
        /// </summary>
        object Value { get; set; }

        /// <summary>
        /// The type of filter context which allows using this proptery. If set to none/null, the property is always allowed.
        /// </summary>
        PropertyContext FilterContext { get; }

        /// <summary>
        /// Specifies whether this property can be set in a relative manner. This has to be checked by the UI to properly display stuff.
        /// </summary>
        bool RelativePossible { get; }

        /// <summary>
        /// Gets the read only mode for this property type, which the GUI should ensure to be respected.
        /// </summary>
        bool IsReadOnly { get; }

        /// <summary>
        /// Merges settings from another property type of the same class from first to this one
        /// </summary>
        void mergeTypes(IPropertyType propType, bool sameDevice);

        /// <summary>
        /// Convert a compatible runtime value to a value which matches this property type.
        /// </summary>
        object ConvertToValue(Object value, EConvertContext context = EConvertContext.NONE);

        /// <summary>
        /// Clone this value.
        /// </summary>
        IPropertyType clone();

        /// <summary>
        /// Trim a value to the bounds of this property type.
        /// </summary>
        object TrimValue(object value);

        /// <summary>
        /// Make values of this property type internally relative. Must only be used by value source implementations or type converters!
        /// </summary>
        void makeRelativeValue();
    }
}
