/*
 * Exposes one named extra channel of a ColorProperty as its own sub-property with a 0 to 1 range.
 * The constructor turns the channel into an internal name and an optional display name. The value
 * is read from the root property's current color each time FilterContext is asked for.
 * PropertyType is worked out from the display name at each call.
 */
using System;
using org.symefen.lumos.Kernel.Devices;
using org.symefen.lumos.Kernel.PropertyType;
using org.symefen.lumos.Kernel.PropertyValue.Attachable.Adapter;
using org.symefen.lumos.Kernel.PropertyValue.Attachable;

namespace org.symefen.lumos.Kernel.DeviceProperties
{
    public class AdditionalColorChannelProperty : AbstractSubProperty
    {
        /// <summary>
        /// The raw channel key. It rebuilds PropertyName and indexes the parent's color in
        /// FilterContext.
        /// </summary>
        private readonly string _colorChannel;
        /// <summary>
        /// Filled through the out argument of CreateColorChannelName. It may be blank, in which
        /// case DisplayName falls back to the base value.
        /// </summary>
        private readonly string _displayName;

        public AdditionalColorChannelProperty(IDeviceProperty parentProperty, string colorChannel)
            : base(parentProperty)
        {
            // The order matters: FilterContext later casts the root context's value to LumosColor,
            // so only a ColorProperty parent is accepted here.
            if (!parentProperty.IsInstanceOf<ColorProperty>()) throw new ArgumentException("ParentProperty is no ColorProperty", "parentProperty");
            if (string.IsNullOrWhiteSpace(colorChannel)) throw new ArgumentException("ColorChannel is null, empty or whitespace", "colorChannel");

            Name = LumosLIB.Kernel.ColorConstants.CreateColorChannelName(colorChannel, out _displayName);
            _colorChannel = colorChannel;
        }

        #region Overrides of GUIDevicePropertyBase

        public override string DisplayName
        {
            // A blank display name from the channel lookup defers to the base class instead of
            // showing an empty label.
            get { return string.IsNullOrWhiteSpace(_displayName) ? base.DisplayName : _displayName; }
        }

        #endregion
        #region overrides of DeviceProperty

        public override string PropertyName
        {
            // The overload without the out argument gives the internal channel name only. That
            // name is the segment that FindPropertyByPropertyName and FindPropertyByNameID match
            // below the first level.
            get { return LumosLIB.Kernel.ColorConstants.CreateColorChannelName(_colorChannel); }
        }

        public override EPropertyType PropertyType
        {
            get
            {
                EPropertyType ret;
                // First try the display name as written, ignoring case. If that fails, try again
                // with spaces removed, so "Ab Cd" is retried as "AbCd". Any name that matches
                // neither way gives Unknown.
                if (Enum.TryParse(DisplayName, true, out ret)) return ret;
                if (Enum.TryParse(DisplayName.Replace(" ", "").Trim(), true, out ret)) return ret;

                return EPropertyType.Unknown;
            }
        }

        public override string SubPropertyCategory { get { return "1_RGB"; } }
        public override SubPropertyContext FilterContext
        {
            get
            {
                // Taken from the root property, not the direct parent, and rebuilt on every read,
                // so the value follows the current color.
                var parentContext = RootDeviceProperty.FilterContext;
                var ret = new SubPropertyContext(Name, 1, -1);

                ret.HasFilterBounds = parentContext.HasFilterBounds;
                ret.LowerBound = 0.0;
                ret.UpperBound = 1.0;

                // The cast expects the root context's value to be a LumosColor. A channel the
                // color has no value for reads as 0.0.
                ret.Value = ((LumosColor)parentContext.Value)[_colorChannel] ?? 0.0;
                ret.ValueType = typeof(double);
                return ret;
            }
        }

        #endregion overrides of DeviceProperty

        public override string ToString()
        {
            return "ACCP: " + Name + "/" + DisplayName;
        }
    }
}
