/*
 * One gobo wheel of a GoboProperty. Its name shows the zero-based wheel index one-based, so index
 * 1 gives "Gobowheel 2".
 */
using System;
using System.Globalization;
using LumosLIB.Kernel;
using org.symefen.lumos.Kernel.Devices;
using org.symefen.lumos.Kernel.PropertyType;

namespace org.symefen.lumos.Kernel.DeviceProperties
{
	public class GobowheelProperty : AbstractWheelSubProperty
	{
		public GobowheelProperty(IDeviceProperty parentProperty, int gobowheel, bool hidden)
            :base (parentProperty, string.Format(CultureInfo.InvariantCulture, "Gobowheel {0}", gobowheel + 1), gobowheel, hidden)
        {
			// The parent must be a GoboProperty. This check runs after the base constructor has
			// already stored the parent.
			if (!parentProperty.IsInstanceOf<GoboProperty>())
				throw new ArgumentException("ParentProperty is no GoboProperty", nameof(parentProperty));

			// Same text as the property name passed to the base, keeping Name and PropertyName
			// equal.
			Name = string.Format(CultureInfo.InvariantCulture, "Gobowheel {0}", gobowheel + 1);
		}

        public override EPropertyType PropertyType => EPropertyType.GoboGBBA;
	}
}
