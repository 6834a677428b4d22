/*
 * Blends two colors: in HSV when both colors have HSV set, otherwise through red, green and blue,
 * with every result clamped to 0..1. Colorwheel values are then copied from start and afterwards
 * from end, and every named color channel found in either color is blended.
 */
using LumosLIB.Tools;
using org.symefen.lumos.Kernel.PropertyType;
using System.Collections.Generic;
using System.Linq;

namespace org.symefen.lumos.Kernel.PropertyValue.Fade
{
    public class LumosColorFader : AbstractFader<LumosColor>
    {
        protected override object fade(LumosColor startValue, LumosColor endValue, double percentStart, double percentEnd)
        {
            var mixed = new LumosColor();
            if(startValue.IsHSVColorSet && endValue.IsHSVColorSet)
            {
                //Interpolate in HSV space
                double h1 = startValue.Hue;
                double h2 = endValue.Hue;
                // Hues more than 180 degrees apart are blended across the 0/360 boundary: 350 and
                // 10 at weights 0.5 give h1 = 10 and 360 - 5 + 5 = 360 before TrimHue, rather than
                // 180.
                if(System.Math.Abs(h1 - h2) > 180)
                {
                    if (h1 > h2)
                    {
                        h1 = 360 - h1;
                        mixed.Hue = (360 - h1 * percentStart + h2 * percentEnd).TrimHue();
                    }
                    else
                    {
                        h2 = 360 - h2;
                        mixed.Hue = (h1 * percentStart + (360 - h2 * percentEnd)).TrimHue();
                    }
                }
                else
                    mixed.Hue = (h1 * percentStart + h2 * percentEnd).TrimHue();

                mixed.Saturation = (startValue.Saturation * percentStart + endValue.Saturation * percentEnd).Limit(0, 1);
                mixed.Value = (startValue.Value * percentStart + endValue.Value * percentEnd).Limit(0, 1);
            }
            else
            {
                //Interpolate other color spaces
                mixed.Red = (startValue.Red * percentStart + endValue.Red * percentEnd).Limit(0, 1);
                mixed.Green = (startValue.Green * percentStart + endValue.Green * percentEnd).Limit(0, 1);
                mixed.Blue = (startValue.Blue * percentStart + endValue.Blue * percentEnd).Limit(0, 1);
            }

            // Copy colorwheel values from start
            startValue.CopyColorwheelValuesTo(mixed, true);
            // Copy colorwheel values from end
            endValue.CopyColorwheelValuesTo(mixed, false);

            // Copy colorchannel values from start and end
            List<string> channels = startValue.Colorchannels.ToList().Union(endValue.Colorchannels.ToList()).ToList();
            foreach(string channel in channels)
            {
                // A channel that is missing on one side counts as 0 there, so it fades toward or
                // from zero.
                mixed[channel] = (startValue[channel].GetValueOrDefault() * percentStart + endValue[channel].GetValueOrDefault() * percentEnd).Limit(0, 1);
            }

            return mixed;
        }

        protected override LumosColor TryConvert(object value)
        {
            // This lets values that are not LumosColor instances still be faded when they can be
            // converted.
            return value.TryConvertToLumosColor(true);
        }
    }
}
