using System.Collections.ObjectModel;
using org.symefen.lumos.Kernel.PropertyType;
using org.symefen.lumos.Kernel.PropertyValue.Attachable.Adapter;

namespace org.symefen.lumos.Kernel.PropertyValue
{
    /// <summary>
    /// The part of a property value that the GUI reads.
    /// </summary>
    public interface IGUIPropertyValue
    {
        /// <summary>
        /// True if the value can't be changed through this instance.
        /// </summary>
        bool IsReadOnly { get; }

        /// <summary>
        /// The value as the GUI shows it (fanned values as their container).
        /// </summary>
        object GUIValue { get; }

        /// <summary>
        /// The type of this property value.
        /// </summary>
        IGUIPropertyType GUIType { get; }

        /// <summary>
        /// The attachables on this value, each with the sub-property it is attached to.
        /// </summary>
        ReadOnlyCollection<GUIAttachableContext> GUIValueAttachables { get; }

        /// <summary>
        /// The handling of grouping for this value.
        /// </summary>
        EPropertyValueGroupHandling GUIGroupHandling { get; }

        /// <summary>
        /// The group size for fanning.
        /// </summary>
        int GUIFanningGroupSize { get; }
    }
}
