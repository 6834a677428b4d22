/*
 * Provides a chaser filter for color-typed device properties that steps through a list of colors
 * over time, fading between neighbours. The list-based chaser base holds the color list, duration,
 * fade time, index offset and play mode. This class supplies how list entries become LumosColor
 * values, the shared RGB fader used to blend them, and the item-list type that holds them.
 * getPicture turns one moment of the chase into a solid square for preview icons.
 */
using System;
using System.Drawing;
using org.symefen.lumos.Kernel.DeviceProperties;
using org.symefen.lumos.Kernel.DeviceProperties.Base;
using org.symefen.lumos.Kernel.Exceptions;
using org.symefen.lumos.Kernel.Log;
using org.symefen.lumos.Kernel.PropertyValue.Attachable;
using org.symefen.lumos.Kernel.PropertyValue.Fade;
using LumosLIB.Kernel;
using LumosLIB.Kernel.Log;
using org.symefen.lumos.Kernel.Scene.Fanning;
using org.symefen.lumos.Kernel.PropertyType.Converter;
using LumosLIB.Tools;
using org.symefen.lumos.Kernel.PropertyType;
using org.symefen.lumos.Kernel.HAL.Lists;
using System.Linq;
using System.Collections.Generic;

namespace org.symefen.lumos.Kernel.PropertyValue.Filter
{
	public class ColorChaserFilter : AbstractListBasedChaserFilter<LumosColor>
	{
        private const string COLOR_LIST = "Color List";


        private ColorChaserFilter(IDWrapper colorList, bool useDeviceIndex, object duration, object fadetime, object indexOffset, String playMode) : base(colorList, useDeviceIndex, duration, fadetime, indexOffset, playMode){}
		/// <summary>
		/// Defaults are an empty color list, device index on, duration 2000, no fade, offset 0 and
		/// play mode "Normal".
		/// </summary>
		public ColorChaserFilter() : this(IDWrapper.Empty, true, 2000d, 0d, 0d, "Normal") {}

        public override string Name { get { return "Color Chaser"; } }

        protected override ILumosLog Log => log;
        protected override org.symefen.lumos.Kernel.PropertyValue.Fade.IPropertyValueFader Fader => fader;
        protected override string ElementListParameterName => COLOR_LIST;
        protected override string ElementListType => ColorItemList.COLORLIST_TYPE;

        public override bool canFilter(AttachableParameterBag bag, IDevicePropertyBase prop)
		{
			// Only device properties whose type instance is a ColorType qualify; anything that is
			// not an IDeviceProperty is rejected.
			return prop is IDeviceProperty && ((IDeviceProperty)prop).getTypeInstance() is ColorType;
		}
		
		protected override AbstractFilter cloneAbstractFilter()
		{		
			// The clone is built through the private constructor from the current parameter
			// values, not from the defaults.
			ColorChaserFilter filter = new ColorChaserFilter(ElementList, UseDeviceIndex, Duration, Fadetime, IndexOffset, PlayMode);
			return filter;
		}
		protected override LumosColor ConvertToT(IEnumObject o)
		{
			LumosColor newObj;

            // A failed conversion yields null instead of throwing.
            if (ColorTools.TryConvertToLumosColor(o, out newObj, true)) return newObj; else return null;
		}

		public override bool SupportsAnimation
		{
			get
			{
				return true;
			}
		}

        private static readonly ILumosLog log = LumosLogger.getInstance(typeof(ColorChaserFilter));
        #region Fader
		
		/// <summary>
		/// One fader is shared by every instance; it blends colors through an RGB converter.
		/// </summary>
		private static readonly GenericConverterFader fader = new GenericConverterFader(new RGBColorConverter());
		#endregion

		protected override Bitmap getPicture(int iconSize, long timeInMs)
		{
			// Both times are clamped to be non-negative, so the step length below can only be zero
			// when both are zero.
			int onTime = LumosTools.Limit(FannedValueManager.ToInt(Duration, "Hz"), 0, Int32.MaxValue);
			int fadeTime = LumosTools.Limit(FannedValueManager.ToInt(Fadetime, "Hz"), 0, Int32.MaxValue);
			double percentage;
			Bitmap bmp;
			double correctedTime;
            IList<Color> colorList;
			int pointer2;
			Color c;
			if ((onTime != 0) || (fadeTime != 0)) {
				// This is the share of one step spent holding the color, e.g. on 2000 and fade 500
				// give 0.8.
				percentage = (double)onTime / (onTime + fadeTime);
				bmp = new Bitmap(iconSize, iconSize);
				// Elapsed time measured in steps, e.g. 5600 ms with steps of 2500 gives 2.24.
				correctedTime = (double)timeInMs / (onTime + fadeTime);
				colorList = ColorItemList.DefaultColors;
				if (ElementListInternal.Count > 0) {
					var colors = ElementListInternal.Select(x => ColorTools.ConvertToColor(x)).ToList();
					// A list must hold at least two colors to replace the default palette; a
					// single color keeps the defaults.
					if (colors.Count > 1) colorList = colors;
				}
				// With three colors, 2.24 % 3 = 2.24, so the step index is 2.
				pointer2 = (int)Math.Abs(correctedTime % (colorList.Count));
				c = colorList.ElementAtOrDefault(pointer2);
				double timeDIV = correctedTime % 1;
				// The fraction 0.24 is below 0.8, so color 2 is shown unchanged. At fraction 0.9,
				// pos = (0.9 - 0.8) / 0.2 = 0.5, halfway to the next color, which wraps to index 0
				// after the last.
				if (percentage < timeDIV) { //Fade time
					double pos = (timeDIV - percentage) / (1 - percentage);
					c = (Color)fader.fade(c, colorList.ElementAtOrDefault((pointer2 + 1) % colorList.Count), pos);
				}

				using (Graphics graph = Graphics.FromImage(bmp)) {
					graph.Clear(c);
				}
			return bmp;
			}
			// No icon is produced when both times are zero, which also avoids dividing by zero.
			return null;
		}
	}
}
