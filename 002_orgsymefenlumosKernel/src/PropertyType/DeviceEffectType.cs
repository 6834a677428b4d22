/*
 * Enum property type over DeviceEffect values; createClone hands the base class a blank instance
 * from the protected constructor.
 */
using System.Collections.Generic;

namespace org.symefen.lumos.Kernel.PropertyType
{
	public class DeviceEffectType : AbstractEnumType<DeviceEffect>
	{
		protected DeviceEffectType() { }

		public DeviceEffectType(IEnumerable<DeviceEffect> effects)
			: base(effects)
		{
		}

		public override string ToString()
		{
			return "DeviceEffectType";
		}

		protected override AbstractEnumType<DeviceEffect> createClone()
		{
			return new DeviceEffectType();
		}
	}
}
