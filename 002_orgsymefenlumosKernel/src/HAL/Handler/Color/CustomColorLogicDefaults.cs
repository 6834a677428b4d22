/*
 * Supplies preset hue corners for known colour channels and builds custom corners around a centre
 * hue. Each tuple follows the CustomColorLogic constructor order: left-bottom, left-top,
 * right-top, right-bottom, then maximum intensity. CustomColorLogic.parseXmlNode uses GetDefaults
 * for its starting values. CreateWithDelta derives a symmetric trapezoid from a target hue and two
 * half-widths.
 */
using System;
using System.Collections.Generic;
using LumosLIB.Kernel;
using LumosLIB.Tools;

namespace org.symefen.lumos.Kernel.HAL.Handler.Color
{
    public static class CustomColorLogicDefaults
    {
        //ColorChannelName, <hueLeftBottom(min), hueLeftTop, rightTop, rightBottom(max)> <- SHV
        //Right is counter-clockwise
        private static readonly Dictionary<string, Tuple<ushort, ushort, ushort, ushort, double>> _defaults =
            new Dictionary<string, Tuple<ushort, ushort, ushort, ushort, double>>
            {
                [ColorConstants.KnownColorChannels.AMBER] = Tuple.Create<ushort, ushort, ushort, ushort, double>(0, 45, 45, 60, 1.0),
                [ColorConstants.KnownColorChannels.LIME] = Tuple.Create<ushort, ushort, ushort, ushort, double>(60, 90, 90, 120, 1.0),
                [ColorConstants.KnownColorChannels.MINT] = Tuple.Create<ushort, ushort, ushort, ushort, double>(60, 90, 90, 180, 1.0),
                [ColorConstants.KnownColorChannels.RED_ORANGE] = Tuple.Create<ushort, ushort, ushort, ushort, double>(5, 13, 13, 43, 1.0),
                [ColorConstants.RGB_CYAN_NAME] = Tuple.Create<ushort, ushort, ushort, ushort, double>(120, 180, 180, 240, 1.0),
                [ColorConstants.KnownColorChannels.INDIGO] = Tuple.Create<ushort, ushort, ushort, ushort, double>(240, 255, 255, 300, 1.0)
            };

        public static IEnumerable<KeyValuePair<string, Tuple<ushort, ushort, ushort, ushort, double>>> AllDefaults => _defaults;

        /// <summary>
        /// A null name returns null. Otherwise the name is normalised by
        /// ColorConstants.CreateColorChannelName, falling back to the raw name when that yields
        /// null, and a name missing from the table returns null.
        /// </summary>
        public static Tuple<ushort, ushort, ushort, ushort, double> GetDefaults(string colorChannelName)
        {
            if (colorChannelName == null)
                return null;
            var knownColorChannelName = ColorConstants.CreateColorChannelName(colorChannelName) ?? colorChannelName;
            return _defaults.TryGetWithDefault(knownColorChannelName, null);
        }
    }

    public static class CustomColorLogicFactory
    {
        /// <summary>
        /// topDelta is the plateau half-width and bottomDelta the full half-width, so topDelta may
        /// not exceed bottomDelta. Example: target 60, topDelta 15 and bottomDelta 30 give corners
        /// 30, 45, 75, 90. The ushort casts truncate, and MaxIntensity keeps its default 1.0.
        /// </summary>
        public static CustomColorLogic CreateWithDelta(double target, double topDelta, double bottomDelta)
        {
            if (!target.Between(0, 360))
                throw new ArgumentOutOfRangeException(nameof(target), target, "target (Hue) has to be between 0 and 360");
            if (!topDelta.Between(0, 180))
                throw new ArgumentOutOfRangeException(nameof(topDelta), topDelta, "topDelta (Hue) has to be between 0 and 180");
            if (!bottomDelta.Between(0, 180))
                throw new ArgumentOutOfRangeException(nameof(bottomDelta), bottomDelta, "bottomDelta (Hue) has to be between 0 and 180");
            if (topDelta > bottomDelta)
                throw new ArgumentException("topDelta needs to be <= bottomDelta");

            var left1 = ColorTools.TrimHue(target - topDelta);
            var right1 = ColorTools.TrimHue(target + topDelta);
            var left2 = ColorTools.TrimHue(target - bottomDelta);
            var right2 = ColorTools.TrimHue(target + bottomDelta);

            return new CustomColorLogic((ushort)left2, (ushort)left1, (ushort)right1, (ushort)right2);
        }
    }
}
