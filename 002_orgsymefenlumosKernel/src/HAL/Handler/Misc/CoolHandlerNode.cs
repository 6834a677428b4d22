/*
 * Defines cool and heat outputs as on/off switch handlers. Both use a 0 to 100 range with
 * "On"/"Off" labels, dependency blocking by timestamp and exactly one required value. Each one
 * exposes a single property, which is created lazily in PropHandleProperties. SingleHandleProperty
 * returns null until that getter has run.
 */
using org.symefen.lumos.Kernel.DeviceProperties;

namespace org.symefen.lumos.Kernel.HAL.Handler.Misc
{
	internal sealed class CoolHandlerNode : AbstractSwitchHandlerNode
	{
		CoolProperty coolProperty;
		bool _propertiesExist = false;

		CoolHandlerNode()
			: base(0, 100, "On", "Off", EZeroValueHandling.NORMAL, EDependencyBlockType.BY_TIMESTAMP)
		{
			// Exactly one value is required for the switch to be handled.
			RequireValues = ERequiresValues.ONE;
		}

		protected override System.Collections.Generic.List<PropertyDependencyBag> PropHandleProperties
		{
			get
			{
				// The property is built on first access and reused after that. Each call still
				// returns a fresh list with one bag.
				if (coolProperty == null)
				{
					coolProperty = new CoolProperty(ParentBeam);
				}
				var result = new System.Collections.Generic.List<PropertyDependencyBag>();
				result.Add(new PropertyDependencyBag(coolProperty, getDependencies()));
				return result;
			}
		}

		protected override IDeviceProperty SingleHandleProperty
		{
			get
			{
				return coolProperty;
			}
		}
	}

	internal sealed class HeatHandlerNode : AbstractSwitchHandlerNode
	{
		HeatProperty heatProperty;

		HeatHandlerNode()
			: base(0, 100, "On", "Off", EZeroValueHandling.NORMAL, EDependencyBlockType.BY_TIMESTAMP)
		{
			// As with the cool handler, exactly one value is required.
			RequireValues = ERequiresValues.ONE;
		}

		protected override System.Collections.Generic.List<PropertyDependencyBag> PropHandleProperties
		{
			get
			{
				// Lazy creation here means SingleHandleProperty is null until this getter has run
				// once.
				if (heatProperty == null)
				{
					heatProperty = new HeatProperty(ParentBeam);
				}
				var result = new System.Collections.Generic.List<PropertyDependencyBag>();
				result.Add(new PropertyDependencyBag(heatProperty, getDependencies()));
				return result;
			}
		}

		protected override IDeviceProperty SingleHandleProperty
		{
			get
			{
				return heatProperty;
			}
		}
	}
}
