/*
 * Base for radix effects; it attaches only to device properties whose type instance is RadixType.
 * Each filter call hands the input radix and the time to the subclass's processRadix. When that
 * reports a result, it is merged onto a clone of the input with the selected blend mode. The blend
 * mode name is resolved to a byte blend delegate through BlendingManager when it is set. Speed is
 * stored as a fanned object, and the same processRadix also draws the animated preview icon.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Runtime.CompilerServices;
using Lumos.GUI.UICustomization;
using LumosLIB.Kernel;
using LumosLIB.Kernel.Scene.Fanning;
using LumosLIB.Tools;
using org.symefen.lumos.Kernel.DeviceProperties;
using org.symefen.lumos.Kernel.DeviceProperties.Base;
using org.symefen.lumos.Kernel.PropertyType;
using org.symefen.lumos.Kernel.PropertyValue.Attachable;
using org.symefen.lumos.Kernel.PropertyValue.Blending;
using org.symefen.lumos.Kernel.Scene.Fanning;

namespace org.symefen.lumos.Kernel.PropertyValue.Filter
{
	public abstract class AbstractRxEffect : AbstractEffectFilter
	{
		private string blendMode;
		/// <summary>
		/// Cached from BlendMode and passed to Radix.Merge; it is null whenever the name resolves
		/// to no registered mode.
		/// </summary>
		private Func<byte, byte, byte> blendDelegate;

		protected AbstractRxEffect(object speed, string blendMode = null) : base(AttachableConstants.RADIX_EFFECT_TYPE_DISPLAYNAME)
		{
			BlendMode = blendMode ?? BlendingManager.DEFAULT_Blend_Mode;
			Speed = speed;
		}

		[UpdateParameter(true, false)]
		public string BlendMode
		{
			get { return blendMode; }
			set
			{
				blendMode = value.ToString();

				if (blendMode != null)
				{
					// An unknown name leaves the delegate null instead of keeping the previous
					// one.
					IBlendMode blendModeInstance = BlendingManager.getInstance().getBlendModeInstance(blendMode);
					if (blendModeInstance != null)
					{
						blendDelegate = blendModeInstance.doBlend;
						return;
					}
				}
				blendDelegate = null;
			}
		}

		/// <summary>
		/// The current mode is appended and duplicates are removed, so a mode that is no longer
		/// registered stays selectable and a registered one appears only once.
		/// </summary>
		public string[] AvailableBlendModes
		{
			get
			{
				return BlendingManager.getInstance().BlendModes.Append(BlendMode).Distinct().ToArray();
			}
		}

		[UpdateParameter(true, false)]
		public object Speed { get; set; }

		/// <summary>
		/// Used as the upper bound of the Speed parameter; subclasses can override the 15 Hz limit.
		/// </summary>
		protected virtual double SpeedUpperBound
		{
			get
			{
				return 15;
			}
		}

		public sealed override bool canFilter(AttachableParameterBag bag, IDevicePropertyBase prop)
		{
			return prop is IDeviceProperty && ((IDeviceProperty) prop).getTypeInstance() is RadixType;
		}

		/// <summary>
		/// rx is used both as input and as output. A false result means nothing was computed, so
		/// the original value object is returned without a clone.
		/// </summary>
		protected sealed override IPropertyValue doFilter(IPropertyValue input, long timeInMs, long delta)
		{
			Radix rx = (Radix)input.Value;
			bool rxProcessed = processRadix(rx, out rx, timeInMs);
			if (rxProcessed)
			{
				IPropertyValue output = input.baseClone();
				// Emptiness is tested on the original input radix, not on the processed one. An
				// empty input takes the effect output as it is instead of merging.
				if (!((Radix) input.Value).Empty)
				{
					output.Value = Radix.Merge((Radix)input.Value, rx, true, blendDelegate);
				}
				else
				{
					output.Value = rx;
				}
				return output;
			}
			return input;
		}

		/// <summary>
		/// gibt die Parameter zurück
		/// </summary>
		/// <returns> die Paramter </returns>
		protected override IEnumerable<AttachableParameter> ParametersInternal
		{
			get
			{
				// Blend-Mode is offered with the current choice list, then Speed in Hz from 0 to
				// SpeedUpperBound, tagged as a frequency for the UI.
				yield return new AttachableParameter("Blend-Mode", null, typeof(string), AvailableBlendModes);
				AttachableParameter speed = new AttachableParameter("Speed", "Hz", typeof(NumericFannedValue)) {LowerBound = 0d, UpperBound = SpeedUpperBound};
				((ParameterBase) speed).ValueType = EUiValueType.FrequencyHz;
				yield return speed;
			}
		}

		protected override object getParameterInternal(string name)
		{
			if (name.Equals("Blend-Mode"))
			{
				return BlendMode;
			}
			if (name.Equals("Speed"))
			{
				// Speed is returned wrapped as a frequency container, matching the FrequencyHz
				// type of the parameter.
				return FannedValueManager.getInstance().convertToContainerInstance(Speed, EUiValueType.FrequencyHz);
			}
			return base.getParameterInternal(name);
		}

		protected override bool setParameterInternal(string name, object value)
		{
			if (name.Equals("Blend-Mode"))
			{
				// A mode outside AvailableBlendModes, or a null value, is rejected with false and
				// does not reach the base chain.
				if (AvailableBlendModes.Contains(value?.ToString()))
				{
					BlendMode = BlendMode = value.ToString();
					return true;
				}
				return false;
			}

			if (name.Equals("Speed") && FannedValueManager.getInstance().canConvertToValueInstance(value))
			{
				Speed = FannedValueManager.getInstance().convertToValueInstance(value);
				return true;
			}
			return base.setParameterInternal(name, value);
		}

		public override bool SupportsAnimation => true;

		protected override Bitmap getPicture(int iconSize, long timeInMs)
		{
			// The preview runs the real effect on a three-ring layout of 1, 6 and 12 segments. It
			// advances the same state as live filtering.
			Radix preview = Radix.FromRings(new [] {1, 6, 12});
			processRadix(preview, out preview, timeInMs);
			// The base picture is used only when processing leaves the preview null.
			return preview != null ? preview.CreateBitmapFromRadix(Color.White, iconSize, iconSize, 0, true) : base.getPicture(iconSize, timeInMs);
		}

		/// <summary>
		/// The clone chain copies BlendMode and Speed last, after the subclass layers have copied
		/// theirs.
		/// </summary>
		protected sealed override AbstractFilter cloneAbstractFilter()
		{
			AbstractRxEffect clone = cloneAbstractRxEffect();
			clone.BlendMode = BlendMode;
			clone.Speed = Speed;
			return clone;
		}

		protected abstract AbstractRxEffect cloneAbstractRxEffect();

		/// <returns> true if the output was calculated </returns>
		protected abstract bool processRadix(Radix input, out Radix output, long timeInMs);
	}
}
