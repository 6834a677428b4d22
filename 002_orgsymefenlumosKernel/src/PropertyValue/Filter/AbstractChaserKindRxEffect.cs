/*
 * Adds the chaser settings Size, Index Offset, Use Device Index and Offset to a fade-timed radix
 * effect, and exposes them through name-based parameter get/set. Subclasses read them while
 * drawing a frame and use GetIndexToUse to choose a starting color index. Cloning runs down
 * through each layer to the subclass's cloneAbstractChaserKindRxEffect, and each layer copies its
 * own fields on the way back: these four here, then Fade, then BlendMode and Speed.
 */
using System.Collections.Generic;
using LumosLIB.Kernel.Scene.Fanning;
using LumosLIB.Tools;
using org.symefen.lumos.Kernel.PropertyValue.Attachable;
using org.symefen.lumos.Kernel.Scene.Fanning;

namespace org.symefen.lumos.Kernel.PropertyValue.Filter
{
	public abstract class AbstractChaserKindRxEffect : AbstractFadeRxEffect
	{
		/// <summary>
		/// Defaults are one segment, device index on, and both offsets zero; subclasses may
		/// overwrite them after this runs.
		/// </summary>
		protected AbstractChaserKindRxEffect(object speed, bool fade) : base(speed, fade)
		{
			Size = 1d;
			UseDeviceIndex = true;
			IndexOffset = 0d;
			Offset = 0d;
		}

		[UpdateParameter(true, false)]
		public object Size { get; set; }


		[UpdateParameter(true, false)]
		public bool UseDeviceIndex { get; set; }

		[UpdateParameter(true, false)]
		public object IndexOffset { get; set; }

		[UpdateParameter(true, false)]
		public object Offset { get; set; }


		protected override IEnumerable<AttachableParameter> ParametersInternal
		{
			get
			{
				List<AttachableParameter> parameters = new List<AttachableParameter>(base.ParametersInternal);
				// Size may not go below 1, and both offsets are bounded to 0..100 for the UI.
				parameters.Add(new AttachableParameter("Size", null, typeof(NumericFannedValue)) {LowerBound = 1d});
				parameters.Add(new AttachableParameter("Index Offset", null, typeof(NumericFannedValue)) {LowerBound = 0d, UpperBound = 100d});
				parameters.Add(new AttachableParameter("Use Device Index", null, typeof(bool)));
				parameters.Add(new AttachableParameter("Offset", null, typeof(NumericFannedValue)) {LowerBound = 0d, UpperBound = 100d});
				return parameters;
			}
		}

		/// <summary>
		/// Names match case-insensitively here, while the base layers compare with Equals. Numeric
		/// values are handed out wrapped in a fanned container, and any unknown name falls through
		/// to the base chain.
		/// </summary>
		protected override object getParameterInternal(string name)
		{
			if (name.EqualsIgnoreCase("Size"))
			{
				return FannedValueManager.getInstance().convertToContainerInstance(Size);
			}
			if (name.EqualsIgnoreCase("Index Offset"))
			{
				return FannedValueManager.getInstance().convertToContainerInstance(IndexOffset);
			}
			if (name.EqualsIgnoreCase("Offset"))
			{
				return FannedValueManager.getInstance().convertToContainerInstance(Offset);
			}
			if (name.EqualsIgnoreCase("Use Device Index"))
			{
				return UseDeviceIndex;
			}
			return base.getParameterInternal(name);
		}

		protected override bool setParameterInternal(string name, object value)
		{
			// A value that FannedValueManager can't convert does not match here; it falls through
			// to the base, which has no "Size" entry of its own.
			if (name.EqualsIgnoreCase("Size") && FannedValueManager.getInstance().canConvertToValueInstance(value))
			{
				Size = FannedValueManager.getInstance().convertToValueInstance(value);
				return true;
			}
			if (name.EqualsIgnoreCase("Index Offset") && FannedValueManager.getInstance().canConvertToValueInstance(value))
			{
				IndexOffset = FannedValueManager.getInstance().convertToValueInstance(value);
				return true;
			}
			if (name.EqualsIgnoreCase("Offset") && FannedValueManager.getInstance().canConvertToValueInstance(value))
			{
				Offset = FannedValueManager.getInstance().convertToValueInstance(value);
				return true;
			}

			if (name.EqualsIgnoreCase("Use Device Index"))
			{
				UseDeviceIndex = (bool) value;
				return true;
			}
			return base.setParameterInternal(name, value);
		}

		/// <summary>
		/// A non-negative device Index wins when UseDeviceIndex is set. Otherwise IndexOffset
		/// becomes an int clamped at zero, so -3 gives 0 and 4 gives 4.
		/// </summary>
		protected int GetIndexToUse()
		{
			if (UseDeviceIndex && Index >= 0)
			{
				return Index;
			}
			int index = FannedValueManager.ToInt(IndexOffset, "Hz").Limit(0, int.MaxValue);
			return index;
		}

		/// <summary>
		/// Sealed, so a subclass only builds its own instance and copies its own fields; the four
		/// chaser values are copied here.
		/// </summary>
		protected sealed override AbstractFadeRxEffect cloneAbstractFadeRxEffect()
		{
			AbstractChaserKindRxEffect clone = cloneAbstractChaserKindRxEffect();
			clone.Size = Size;
			clone.IndexOffset = IndexOffset;
			clone.UseDeviceIndex = UseDeviceIndex;
			clone.Offset = Offset;
			return clone;
		}

		protected abstract AbstractChaserKindRxEffect cloneAbstractChaserKindRxEffect();
	}
}
