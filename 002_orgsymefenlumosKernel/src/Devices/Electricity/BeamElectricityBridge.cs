/*
 * Tracks a beam's dimmer and RGB color current values to derive a relative power consumption
 * factor. The constructor checks once whether the beam has a dimmer or an RGB color property and
 * subscribes to its current-value event; each accepted dimmer or color change is cached and raises
 * ConsumptionChanged so listeners can reread ConsumptionFactor.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using LumosLIB.Kernel.Log;
using LumosLIB.Tools;
using org.symefen.lumos.Kernel.DeviceProperties;
using org.symefen.lumos.Kernel.HAL.Handler;
using org.symefen.lumos.Kernel.PropertyType;

namespace org.symefen.lumos.Kernel.Devices.Electricity {

	class BeamElectricityBridge {

		private static readonly ILumosLog log = LumosLogger.getInstance<BeamElectricityBridge>();


		private readonly IDeviceBeam _beam;
		private readonly bool _hasDimmer = false;
		private readonly HashSet<string> _colorChannels;

		public event EventHandler ConsumptionChanged;



		public BeamElectricityBridge(IDeviceBeam beam) {
			this._beam = beam;

			//set Event:
			beam.DevicePropertyCurrentValueChanged -= Beam_DevicePropertyCurrentValueChanged;
			// Removing the handler before adding it keeps it from being attached twice.
			beam.DevicePropertyCurrentValueChanged += Beam_DevicePropertyCurrentValueChanged;

			//get dimmer and color:
			this._hasDimmer = beam.Properties.Any(c => c.PropertyType == EPropertyType.DIMMER);

			ColorProperty colorprop = beam.Properties.FirstOrDefault(c => c.PropertyType == EPropertyType.COLOR_RGB) as ColorProperty;
			if (colorprop != null && colorprop.HasRGB) {
				// Channels are recorded only when the color property has RGB; otherwise the set
				// stays null and ConsumptionFactor treats the beam as having no color.
				this._colorChannels = colorprop.SubProperties.OfType<AdditionalColorChannelProperty>().Select(c => c.PropertyName).ToHashSet();
			}
		}

		public double ConsumptionFactor {
			get {
				if (this._colorChannels == null && !this._hasDimmer) {
					return 0; //device has no Dimmer and no color - power consumption will be 0
				}


				// Without a dimmer the factor starts at 1, so only color scales it.
				double factor = this._hasDimmer ?
					this._dimmerValue :
					1;


				// The color factor is the mean of the named extra channels that have a value plus
				// red, green and blue; e.g. dimmer 50 gives 0.5, and R=1, G=0, B=0 with no extras
				// gives 0.5 * 1/3.
				if (this._colorChannels != null && this._colorValue != null) {
					//get avg of all color channels:
					double factorC = (this._colorChannels.Select(c => this._colorValue[c])).NotNull()
						.Append(new double[]{this._colorValue.Red,this._colorValue.Green,this._colorValue.Blue})
						.Average();

					factor *= factorC;
				}

				return factor;
			}
		}

		/// <summary>
		/// Full dimmer and no color until the first current-value events arrive; while the color is
		/// null it does not scale the factor.
		/// </summary>
		private double _dimmerValue = 1;
		private LumosColor _colorValue = null;


		private void Beam_DevicePropertyCurrentValueChanged(object sender, CurrentValueChangedEventArgs args) {
			IDeviceProperty changedProp = args?.Property as IDeviceProperty;
			if (changedProp == null) {
				return;
			}

			bool functionChanged = false;
			switch (changedProp.PropertyType) {
				case EPropertyType.DIMMER:
					functionChanged |= this.HandleDimmerCurrentValueChanged(args.NewCurrentValue);
					break;

				case EPropertyType.COLOR_RGB:
					functionChanged |= this.HandleColorCurrentValueChanged(args.NewCurrentValue);
					break;
			}


			if (functionChanged) {
				this.ConsumptionChanged?.Invoke(this, EventArgs.Empty);
			}
		}


		private bool HandleDimmerCurrentValueChanged(object newValue) {
			try {
				// Only a boxed double is accepted and read as a percentage, so 75 becomes 0.75;
				// any other value keeps the cached one and returns false, so no event fires.
				double? idim = newValue as double?;
				if (idim != null) {
					idim = idim / 100;
					this._dimmerValue = (double)idim;
					return true;
				}
			} catch (Exception ex) {
				log.Debug("Exception calculating Intensity: {0}", ex, ex.Message);
			}
			return false;
		}

		private bool HandleColorCurrentValueChanged(object newValue) {
			try {
				LumosColor color = newValue.TryConvertToLumosColor();

				if (color != null) {
					this._colorValue = color;
					return true;
				}
			} catch (Exception ex) {
				log.Debug("Exception calculating Intensity: {0}", ex, ex.Message);
			}
			return false;
		}
	}
}
