/*
 * Models one color wheel of a ColorProperty. It is named from a zero-based wheel index shown
 * one-based, so index 0 becomes "Colorwheel 1". Its filter context is an enum selection built from
 * the root property's type instance.
 */
using System;
using System.Globalization;
using LumosLIB.Kernel;
using LumosLIB.Tools;
using org.symefen.lumos.Kernel.Devices;
using org.symefen.lumos.Kernel.PropertyType;
using org.symefen.lumos.Kernel.PropertyValue.Attachable.Adapter;

namespace org.symefen.lumos.Kernel.DeviceProperties
{
    public class ColorwheelProperty : AbstractWheelSubProperty
    {
		public ColorwheelProperty(IDeviceProperty parentProperty, int colorwheel)
			: base(parentProperty, string.Format(CultureInfo.InvariantCulture, "Colorwheel {0}", colorwheel + 1), colorwheel, false)
        {
		    // The parent check runs only after the base constructor has already stored the parent
		    // and name.
		    if (!parentProperty.IsInstanceOf<ColorProperty>())
			    throw new ArgumentException("ParentProperty is no ColorProperty", nameof(parentProperty));

            // Same text as the property name passed to the base, so Name and PropertyName agree.
            Name = string.Format(CultureInfo.InvariantCulture, "Colorwheel {0}", colorwheel + 1);
            }

        public override EPropertyType PropertyType => EPropertyType.ColorCWHL;

        public override SubPropertyContext FilterContext
		{
			get {
				var t = RootDeviceProperty.getTypeInstance();
				// Both the sub-type descriptor and the current sub-value are looked up by Name, so
				// Name must match the key the type instance uses for this wheel.
				var subTypeDescription = t.getSubTypeDescriptor(false, Name);
				return new SubPropertyContext(this.Name, 1, -1)
                {
				    EnumValues = subTypeDescription.EnumValues,
				    Value = ((LumosColor)t.Value).GetSubValue(Name),
				    ValueType = typeof(EnumColor)
                };
			}
		}
	}
}
