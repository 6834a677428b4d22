/*
 * Radix effect that builds a new random frame each time the fade timing asks for one, starting
 * with speed 5 and fade off. With Pixel Random at zero, every point gets a random RGB color. With
 * a positive count n, a fresh radix with the input's ring layout gets n random ring and segment
 * picks painted in Pixel Color. The input colors are never read, only its ring layout; the base
 * class later merges the frame onto the input.
 */
using System.Drawing;
using System.Collections.Generic;
using LumosLIB.Kernel.Scene.Fanning;
using org.symefen.lumos.Kernel.PropertyType;
using org.symefen.lumos.Kernel.PropertyValue.Attachable;
using org.symefen.lumos.Kernel.Scene.Fanning;
using Color = System.Drawing.Color;
using LumosLIB.Kernel.Log;
using LumosLIB.Tools;

namespace org.symefen.lumos.Kernel.PropertyValue.Filter
{
	public class RxRandom : AbstractFadeRxEffect
	{
		private static readonly ILumosLog log = LumosLogger.getInstance(typeof(RxRandom));

		/// <summary>
		/// Speed 5 and fade off are passed to the base; the pixel count 0 selects the full
		/// random-color mode.
		/// </summary>
		public RxRandom() : base(5d, false)
		{
			PixelRandom = 0d;
			PixelColor = LumosColor.White;
		}

		protected override ILumosLog Log
		{
			get
			{
				return log;
			}
		}

		[UpdateParameter(true, false)]
		public object PixelRandom { get; set; }

		[UpdateParameter(true, false)]
		public object PixelColor { get; set; }

		public override string Name => "Radix Random";

		protected override bool processRadix(Radix input, out Radix output)
		{
			// The fanned Pixel Random value is read as an integer count. Zero selects full random
			// mode, and a negative count paints nothing.
			int pixelbrightness = FannedValueManager.ToInt(this.PixelRandom, "");
			Color pixelColor = FannedValueManager.ToColor(this.PixelColor);
			Radix merge = Radix.FromRings(input.RingSegments);
			if (pixelbrightness == 0)
			{
				foreach (RadixPoint _ in merge.GetPoints())
				{
					// Each channel is drawn from RNG.Next(256), and the alpha is left at its
					// FromArgb default.
					merge[_] = Color.FromArgb(RNG.Next(256), RNG.Next(256), RNG.Next(256));
				}
			}
			else
			{
				// Each pick chooses a ring and then a segment within that ring's count. Nothing
				// stops the same point being picked twice, so n counts picks and not distinct
				// points.
				while (pixelbrightness > 0)
				{
					int ring = RNG.Next(merge.Rings);
					int segment = RNG.Next(merge[ring]);
					merge[ring, segment] = pixelColor;
					pixelbrightness--;
				}
			}
			output = merge;
		
			// Always reports success, so the fade base stores every frame as the next key frame.
			return true;
		}
	
		protected override IEnumerable<AttachableParameter> ParametersInternal
		{
			get
			{
				List<AttachableParameter> parameters = new List<AttachableParameter>(base.ParametersInternal);
				// Pixel Random has a lower bound of 0 and no upper bound.
				parameters.Add(new AttachableParameter("Pixel Random", null, typeof(NumericFannedValue)){LowerBound = 0d});
				parameters.Add(new AttachableParameter("Pixel Color", null, typeof(ColorFannedValue)));
				return parameters;
			}
		}

		protected override object getParameterInternal(string name)
		{
			if (name.EqualsIgnoreCase("Pixel Random"))
			{
				return FannedValueManager.getInstance().convertToContainerInstance(PixelRandom);
			}
			if (name.EqualsIgnoreCase("Pixel Color"))
			{
				return FannedValueManager.getInstance().convertToContainerInstance(PixelColor);
			}
			return base.getParameterInternal(name);
		}

		protected override bool setParameterInternal(string name, object value)
		{
			if (name.EqualsIgnoreCase("Pixel Random") && FannedValueManager.getInstance().canConvertToValueInstance(value))
			{
				PixelRandom = FannedValueManager.getInstance().convertToValueInstance(value);
				return true;
			}
			if (name.EqualsIgnoreCase("Pixel Color") && FannedValueManager.getInstance().canConvertToValueInstance(value))
			{
				PixelColor = FannedValueManager.getInstance().convertToValueInstance(value);
				return true;
			}
			return base.setParameterInternal(name, value);
		}

		/// <summary>
		/// Only the pixel settings are copied here; the base layers copy Fade, Speed and BlendMode.
		/// </summary>
		protected override AbstractFadeRxEffect cloneAbstractFadeRxEffect()
		{
			RxRandom clone = new RxRandom();
			clone.PixelRandom = PixelRandom;
			clone.PixelColor = PixelColor;
			return clone;
		}
	}
}
