using System;
using org.symefen.lumos.Kernel.HAL;
using org.symefen.lumos.Kernel.PropertyType;
using org.symefen.lumos.Kernel.PropertyValue.Filter;
using org.symefen.lumos.Kernel.Scene;
using System.Collections.ObjectModel;
using org.symefen.lumos.Kernel.PropertyValue.Attachable.Adapter;

namespace org.symefen.lumos.Kernel.PropertyValue
{
    /// <summary>
    /// Defines the behaviour of a property value.
    /// </summary>
    public interface IPropertyValue : IGUIPropertyValue, IOutputValue, IComparable<IPropertyValue>, Resource.ILumosSaveable
    {
        /// <summary>
        /// The value of this property value.
        /// </summary>
        object Value { get; set; }

        /// <summary>
        /// Whether this value is static or dynamic, as specifed in the GUI.
        /// </summary>
        bool IsDynamicValue { get; set; }

        /// <summary>
        /// The handling of grouping for this value. This is a hint for the GUI.
        /// </summary>
        EPropertyValueGroupHandling GUIGroupHandling { get; set; }

        /// <summary>
        /// The group size for fanning. This is a hint for the GUI.
        /// </summary>
        int GUIFanningGroupSize { get; set; }

        /// <summary>
        /// The type of this property value.
        /// </summary>
        IPropertyType Type { get; }
        
        /// <summary>
        /// Whether this property value has a value filter.
        /// </summary>
        bool HasValueFilter { get; }

        /// <summary>
        /// Get a list of all value filters which are currently applied on this property value.
        /// </summary>
        ReadOnlyCollection<IPropertyValueFilter> ValueFilter { get; }

        /// <summary>
        /// Get/Set the transaction context for this property value (if any).
        /// </summary>
        HALTimestamp Timestamp { get; set; }

        /// <summary>
        /// Additional fade percent set by the scenelist.
        /// </summary>
        double? FadePercent { get; set; }

        /// <summary>
        /// Get a lookup object for this value.
        /// </summary>
        PropertyValueID getPropertyValueID();

        /// <summary>
        /// Create a non-filterble clone of this value.
        /// </summary>
        IPropertyValue flatClone();

        /// <summary>
        /// Create a filterable clone of this value. Only the base value will be cloned, all filters up to the last one
        /// which has been applied, will be kept.
        /// </summary>
        IPropertyValue baseClone();

        /// <summary>
        /// Create a clone of this value, also cloing the filter chain.
        /// </summary>
        IPropertyValue deepClone();

        /// <summary>
        /// This method should never be used on a PropertyValue by a value source! This method is only used by the scenelist engine, if an entry
        /// has been configured to fade out its own values before it is being triggered by the scenelist. The scenelist engine will hold multiple 
        /// instances of property values, clone them and then add filters to the chain in order to fade out the base value.
        /// </summary>
        IPropertyValue getPropertyValue(long timeInMsAbs);

        /// <summary>
        /// Add a value filter to this property value.
        /// </summary>
        /// <returns>True if the value filter has been added successfully.</returns>
        bool addValueFilter(IPropertyValueFilter filter);

        /// <summary>
        /// Add a value filter to this property value and a property-specific sub-property adapter.
        /// </summary>
        /// <param name="filter">The value filter to add.</param>
        /// <param name="subPropertyContext">The subproperty adapter to add. (it will be cloned, so no a hierarchical tree).</param>
        /// <returns>True if the value filter has been added successfully.</returns>
        bool addValueFilter(IPropertyValueFilter filter, SubPropertyContext subPropertyContext);

        /// <summary>
        /// Remove a value filter from the chain.
        /// </summary>
        /// <returns>True if the value filter has been removed successfully.</returns>
        bool removeValueFilter(IPropertyValueFilter filter);

        /// <summary>
        /// Check for equality.
        /// </summary>
        bool Equals(IPropertyValue val);

        /// <summary>
        /// Saved tag.
        /// </summary>
        bool SavedTag { get; set; }
    }
}
