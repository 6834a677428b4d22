/*
 * Rotor effect that sweeps arms around ring 1 and paints the matching span of every outer ring.
 * Each processRadix call paints the current position and then advances the stored angle by one
 * inner segment. The fade base decides when a call happens; with SpeedFactor at 5, a speed of 1 Hz
 * steps every 200 ms. Ring colors come from RotorColor, one per ring, shifted by GetIndexToUse,
 * and wrap modulo the number of colors.
 */
using System;
using System.Drawing;
using System.Collections.Generic;
using System.Linq;
using LumosLIB.Kernel.Log;
using LumosLIB.Kernel.Scene.Fanning;
using LumosLIB.Tools;
using org.symefen.lumos.Kernel.PropertyType;
using org.symefen.lumos.Kernel.PropertyValue.Attachable;
using org.symefen.lumos.Kernel.Scene.Fanning;

namespace org.symefen.lumos.Kernel.PropertyValue.Filter
{
	public class RxRotor : AbstractChaserKindRxEffect
	{
		private static readonly ILumosLog log = LumosLogger.getInstance(typeof(RxRotor));

		/// <summary>
		/// Rotation in degrees; it persists across calls and is not copied into clones.
		/// </summary>
		private double angle = 0;

		public RxRotor() : base(1d, false)
		{
			// Two arms by default, overriding the chaser default of one.
			Size = 2d;
			RotorColor = LumosColor.White;
		}

		public override string Name => "Radix Rotor";

		protected override ILumosLog Log
		{
			get
			{
				return log;
			}
		}

		[UpdateParameter(true, true)]
		public object RotorColor { get; set; }

		protected override IEnumerable<AttachableParameter> ParametersInternal
		{
			get
			{
				List<AttachableParameter> parameters = new List<AttachableParameter>(base.ParametersInternal);
				parameters.Add(new AttachableParameter("Rotor Color", null, typeof(ColorFannedValue)));
				return parameters;
			}
		}

		/// <summary>
		/// Five times the base factor shortens the step interval: 1000 / (speed × 5) ms.
		/// </summary>
		protected override double SpeedFactor
		{
			get
			{
				return base.SpeedFactor * 5;
			}
		}

		protected override object getParameterInternal(string name)
		{
			if (name.EqualsIgnoreCase("Rotor Color"))
			{
				return FannedValueManager.getInstance().convertToContainerInstance(RotorColor);
			}
			return base.getParameterInternal(name);
		}

		protected override bool setParameterInternal(string name, object value)
		{
			if (name.EqualsIgnoreCase("Rotor Color") && FannedValueManager.getInstance().canConvertToValueInstance(value))
			{
				RotorColor = FannedValueManager.getInstance().convertToValueInstance(value);
				return true;
			}
			return base.setParameterInternal(name, value);
		}

		protected override bool processRadix(Radix input, out Radix output)
		{
			// With only a center ring there is no ring 1 to rotate around, so the input is
			// returned unchanged and reported as success.
			if (input.Rings <= 1)
			{
				output = input;
				return true;
			}

			// One subtraction keeps the angle bounded; each arm angle is reduced again with
			// Mod(360) below.
			if (angle >= 360)
			{
				angle -= 360;
			}

			// RotorColor is expanded for the ring count, and entries that don't convert to a Color
			// are dropped. If none convert, the input passes through.
			Color[] colors = RotorColor.FillObjectArrays(input.Rings).Select(c => c.TryConvertToColor(true)).NotNull().ToArray();
			if (colors.Length == 0)
			{
				output = input;
				return true;
			}

			// Ring 1 is the reference ring; with rings 1/6/12 it has 6 segments of 60° each.
			int innerSegments = input[1];
			double innerAngle = 360d / innerSegments;

			// Arm count is clamped to 1..innerSegments and arms are spaced evenly; Size 2 puts
			// them 180° apart.
			int _RotorSize = FannedValueManager.ToInt(Size, "").Limit(1, innerSegments);
			double segmentAngel = 360d / _RotorSize;

			Radix merge = Radix.FromRings(input.RingSegments);

			int offset = FannedValueManager.ToInt(this.Offset, "");

			// Ring r takes color (r + index) mod count, so ring 0 takes the base index.
			int ColorOffsetToUse = GetIndexToUse();
			merge.SetRingColor(0, colors[ColorOffsetToUse % colors.Length]);

			// The count goes down, so inside the loop _RotorSize is the zero-based arm number.
			while (_RotorSize-- > 0)
			{
				double currAngle = angle + _RotorSize * segmentAngel;

				// A positive offset shifts forward by offset−1 segments, so offset 1 adds nothing.
				// A negative offset shifts forward by its size and then mirrors the result with
				// 360 − angle, which reverses the direction.
				if (offset >= 0)
				{
					currAngle += (offset - 1) * innerAngle;
				}
				else
				{
					currAngle -= offset * innerAngle;
					currAngle = 360 - currAngle;
				}
				currAngle = currAngle.Mod(360);
				int segment = ((int) Math.Floor(currAngle / innerAngle)).Limit(0, innerSegments - 1);
				// The angle snaps to the start of its inner segment, so outer rings line up with
				// segment boundaries; with angle 0, offset 1 and two arms, arm 1 lands at 180°,
				// segment 3.
				currAngle = segment * innerAngle;
				merge[1, segment] = colors[(1 + ColorOffsetToUse) % colors.Length];
				for (int i = 2; i < merge.Rings; i++)
				{
					int segments = input[i];
					double iAngle = 360d / segments;
					int endSeg = ((int) Math.Floor(currAngle / iAngle)).Limit(0, segments - 1);
					// segWidth is how many outer segments cover one inner segment. With 12
					// segments each is 30°, giving 2; inner segment 3 (180°) then paints outer
					// segments 7 and 6.
					int segWidth = Math.Round(innerAngle / iAngle).ToInt().Limit(1, segments);

					while (segWidth-- > 0)
					{
						int seg = (endSeg + segWidth) % segments;
						merge[i, seg] = colors[(i + ColorOffsetToUse) % colors.Length];
					}
				}
			}
			output = merge;
			// The angle moves by one inner segment only after painting, so the first frame shows
			// the starting position.
			angle += innerAngle;
			return true;
		}

		/// <summary>
		/// Only RotorColor is copied here; the clone starts with angle 0.
		/// </summary>
		protected override AbstractChaserKindRxEffect cloneAbstractChaserKindRxEffect()
		{
			RxRotor clone = new RxRotor();
			clone.RotorColor = RotorColor;
			return clone;
		}
	}
}
