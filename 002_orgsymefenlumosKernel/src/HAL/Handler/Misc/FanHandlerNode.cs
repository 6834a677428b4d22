/*
 * Drives a fan switch that can raise its output automatically from the beam's intensity or generic
 * values, plus a plain fog switch. The "AutoFanOnIntensity" parameter sets a factor from 0 to 1.
 * When it is enabled, the fan handler listens to the parent beam's current-value changes, stores
 * the latest intensity-like value and reprocesses the node. preProcessDoubleValue then outputs the
 * larger of the requested fan value and the scaled intensity. initializeHandler must run before
 * value changes are tracked, and shutdownHandler removes the subscription. The fog handler only
 * chooses its property's numeric flag from IsNumeric.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using log4net.Core;
using org.symefen.lumos.Kernel.PropertyType;
using org.symefen.lumos.Kernel.DeviceProperties.Base;
using org.symefen.lumos.Kernel.Exceptions;
using org.symefen.lumos.Kernel.HAL.Handler.Effect;
using LumosLIB.Tools;
using LumosLIB.Kernel.Log;
using log4net;
using org.symefen.lumos.Kernel.DeviceProperties;
using LumosLIB.Kernel;

namespace org.symefen.lumos.Kernel.HAL.Handler.Misc
{
	internal sealed class FanHandlerNode : AbstractSwitchHandlerNode
	{
		FanProperty fanProperty;
		/// <summary>
		/// Set in initializeHandler. When false, the auto-fan parameter is reported as not
		/// editable.
		/// </summary>
		bool _propertiesExist = false;

        private static readonly ILumosLog log = LumosLogger.getInstance<FanHandlerNode>();

		private static readonly string AUTO_FAN_PARA = "AutoFanOnIntensity";

		/// <summary>
		/// Starts at 0, so automatic fan control is off until the parameter is set.
		/// </summary>
		private double _autoFanIntensityFactor = 0.0;

		FanHandlerNode() : base(0, 100, "On", "Off", EZeroValueHandling.NORMAL, EDependencyBlockType.BY_TIMESTAMP)
		{
			RequireValues = ERequiresValues.ONE;
		}

		private double AutoFanIntensityFactor
		{
			get
			{
				return _autoFanIntensityFactor;
			}
			set
			{
				// Values are clamped into 0 to 1, so 1.5 is stored as 1.0.
				_autoFanIntensityFactor = LumosTools.Limit(value, 0.0, 1.0);
			}
		}

		/// <summary>
		/// Factors below 0.01 count as off, for example 0.005.
		/// </summary>
		private bool AutoFanDisabled => AutoFanIntensityFactor < 0.01;

		/// <summary>
		/// The last value taken from an intensity or generic property. Booleans are stored as 100
		/// or 0.
		/// </summary>
		private double ParentIntensityValue { get; set; }

		protected override System.Collections.Generic.List<PropertyDependencyBag> PropHandleProperties
		{
			get
			{
				if (fanProperty == null)
				{
					fanProperty = new FanProperty(ParentBeam);
				}
				var result = new System.Collections.Generic.List<PropertyDependencyBag>();
				result.Add(new PropertyDependencyBag(fanProperty, getDependencies()));
				return result;
			}
		}

		protected override void initializeHandler()
		{
			base.initializeHandler();
			// The handler subscribes only when the beam has a generic or intensity property.
			// Removing before adding keeps repeated initialization from subscribing twice.
			_propertiesExist = ParentBeam.Properties.Any(c => c.PropertyType == EPropertyType.GENERIC || c.PropertyType == EPropertyType.INTENSITY);
			if (_propertiesExist)
			{
				ParentBeam.DevicePropertyCurrentValueChanged -= ParentBeam_DevicePropertyCurrentValueChanged;
				ParentBeam.DevicePropertyCurrentValueChanged += ParentBeam_DevicePropertyCurrentValueChanged;
			}
        }

		protected override void shutdownHandler()
		{
			base.shutdownHandler();
			ParentBeam.DevicePropertyCurrentValueChanged -= ParentBeam_DevicePropertyCurrentValueChanged;
		}

		protected override List<DevicePropertyParameter> getPropParameters(IDevicePropertyBase prop)
		{
			var propParameters = base.getPropParameters(prop);
            // The factor must be an instance value with range borders.
            var optionsfan = EGenericParameterOptions.MUST_BE_INSTANCE | EGenericParameterOptions.HAS_RANGE_BORDERS;
			if (!_propertiesExist) optionsfan |= EGenericParameterOptions.NOT_EDITABLE;
			propParameters.Add(new DevicePropertyParameter(AUTO_FAN_PARA, typeof(double), optionsfan)
			{ DisplayName = LumosLIB.Tools.I18n.DummyT.@_("Auto Fan on Fog or Intensity") });

			return propParameters;
		}

		protected override object getPropParameter(DevicePropertyParameter parameter, IDevicePropertyBase prop)
		{
			if (parameter.Name == AUTO_FAN_PARA)
			{
				return AutoFanIntensityFactor;
			}
			else return base.getPropParameter(parameter, prop);
		}

		protected override bool? setPropParameter(DevicePropertyParameter parameter, object value, IDevicePropertyBase prop)
		{
			// Non-double values fall through to the base class. After a change the node is
			// reprocessed so the new factor takes effect at once.
			if (parameter.Name == AUTO_FAN_PARA && value is double)
			{
				AutoFanIntensityFactor = (double)value;
				ReprocessNode();
				return true;
			}
			else return base.setPropParameter(parameter, value, prop);
		}

		protected override bool? testPropParameter(DevicePropertyParameter parameter, object value, IDevicePropertyBase prop)
		{
			if (parameter.Name == AUTO_FAN_PARA)
			{
				// The check accepts only doubles within 0.0 to 1.0.
				return value is double && ((double)value).Between(0.0, 1.0);
			}
			else return base.testPropParameter(parameter, value, prop);
		}

		private void ParentBeam_DevicePropertyCurrentValueChanged(object sender, CurrentValueChangedEventArgs args)
		{
			// While disabled, changes are ignored and ParentIntensityValue keeps its old value.
			if (AutoFanDisabled) return;
			var prop = args?.Property as IDeviceProperty;
			if (prop == null) return;
			try
			{
				double? newValueDouble = null;
				switch (prop.PropertyType)
				{
					case EPropertyType.INTENSITY:
						// This cast throws if the value is not a boxed double; the catch below
						// logs that as a warning.
						newValueDouble = (double)args.NewCurrentValue;
						break;
					case EPropertyType.GENERIC:
						object newValue = args.NewCurrentValue;
						// Generic values count only when they are double, LumosBoolean or bool.
						// Booleans map to 100 for true and 0 for false, and any other type is
						// ignored.
						if (newValue is double) newValueDouble = (double)newValue;
						else if (newValue is LumosBoolean) newValueDouble = (((bool)((LumosBoolean)newValue))) ? 100.0 : 0.0;
						else if (newValue is bool) newValueDouble = ((bool)newValue) ? 100.0 : 0.0;
						break;
				}
				// The node is reprocessed only when a usable value was found.
				if (newValueDouble.HasValue)
				{
					ParentIntensityValue = (double)newValueDouble;
					ReprocessNode();
				}

			}
			catch (Exception ex)
			{
				log.Warn("Unable to set Fan automatically due to Exception: {0}", ex, ex.Message);
			}
		}

		protected override double preProcessDoubleValue(double newVal)
		{
			// With auto-fan off, the requested value passes through unchanged.
			if (AutoFanDisabled) return newVal;
			// Example: intensity 80 with factor 0.5 gives 40, which is then rescaled by rule of
			// three against 100/0 and MaxValue/MinValue, with clamping.
			double scaledFanValue = ParentIntensityValue * AutoFanIntensityFactor;

			scaledFanValue = LumosTools.RuleOfThree(scaledFanValue, 100, 0, MaxValue, MinValue, LumosTools.ERuleOfThreeBehavior.CLAMP);


			// The automatic level acts only as a floor. If the user asks for more than the scaled
			// intensity, the user's value is kept.
			return Math.Max(newVal, scaledFanValue);
		}

		protected override IDeviceProperty SingleHandleProperty
		{
			get
			{
				return fanProperty;
			}
		}
	}

	internal sealed class FogHandlerNode : AbstractSwitchHandlerNode
	{
		FogProperty fogProperty;

		FogHandlerNode() : base(0, 100, "On", "Off", EZeroValueHandling.NORMAL, EDependencyBlockType.BY_TIMESTAMP)
		{
			RequireValues = ERequiresValues.ONE;
		}

		protected override System.Collections.Generic.List<PropertyDependencyBag> PropHandleProperties
		{
			get
			{
				if (fogProperty == null)
				{
					// The fog property gets 1 when the handler is numeric and 0 otherwise.
					fogProperty = new FogProperty(ParentBeam, IsNumeric ? 1 : 0);
				}
				var result = new System.Collections.Generic.List<PropertyDependencyBag>();
				result.Add(new PropertyDependencyBag(fogProperty, getDependencies()));
				return result;
			}
		}

		protected override IDeviceProperty SingleHandleProperty
		{
			get
			{
				return fogProperty;
			}
		}
	}
}
