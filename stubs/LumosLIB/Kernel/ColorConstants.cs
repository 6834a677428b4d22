// Stand-in for the maker's shared library (LumosLIB): names of the known colour channels.
using System;
using System.Collections.Generic;
using System.Linq;

namespace LumosLIB.Kernel
{
    public static class ColorConstants
    {
        public const string RGB_COLD_WHITE_NAME = "cold white";
        public const string RGB_WARM_WHITE_NAME = "warm white";
        public const string RGB_NATURAL_WHITE_NAME = "natural white";
        public const string RGB_CYAN_NAME = "cyan";

        public static class KnownColorChannels
        {
            public const string RED = "Red";
            public const string GREEN = "Green";
            public const string BLUE = "Blue";
            public const string CYAN = "Cyan";
            public const string MAGENTA = "Magenta";
            public const string YELLOW = "Yellow";

            public const string WHITE = "white";
            public const string AMBER = "amber";
            public const string LIME = "lime";
            public const string MINT = "mint";
            public const string RED_ORANGE = "red orange";
            public const string INDIGO = "indigo";

            /// <summary>
            /// The white emitters an RGB device may add.
            /// </summary>
            public static IEnumerable<string> ExtendedRGBChannelEnumerable()
            {
                return new[] { WHITE, RGB_COLD_WHITE_NAME, RGB_WARM_WHITE_NAME, RGB_NATURAL_WHITE_NAME };
            }

            /// <summary>
            /// The coloured emitters an RGB device may add.
            /// </summary>
            public static IEnumerable<string> RGBPlusChannelEnumerable()
            {
                return new[] { AMBER, LIME, MINT, RED_ORANGE, RGB_CYAN_NAME, INDIGO };
            }

            /// <summary>
            /// Red, green, blue and every added emitter.
            /// </summary>
            public static IEnumerable<string> AllRGBChannelEnumerable()
            {
                return new[] { RED, GREEN, BLUE }.Concat(ExtendedRGBChannelEnumerable()).Concat(RGBPlusChannelEnumerable());
            }

            public static IEnumerable<string> CMYChannelEnumerable()
            {
                return new[] { CYAN, MAGENTA, YELLOW };
            }
        }

        private static readonly Dictionary<string, string> displayNames = new Dictionary<string, string>
        {
            [KnownColorChannels.WHITE] = "White",
            [RGB_COLD_WHITE_NAME] = "Cold White",
            [RGB_WARM_WHITE_NAME] = "Warm White",
            [RGB_NATURAL_WHITE_NAME] = "Natural White",
            [KnownColorChannels.AMBER] = "Amber",
            [KnownColorChannels.LIME] = "Lime",
            [KnownColorChannels.MINT] = "Mint",
            [KnownColorChannels.RED_ORANGE] = "Red Orange",
            [RGB_CYAN_NAME] = "Cyan",
            [KnownColorChannels.INDIGO] = "Indigo"
        };

        /// <summary>
        /// Colour temperatures (Kelvin) of the white emitters.
        /// </summary>
        private static readonly Dictionary<string, double> colortemps = new Dictionary<string, double>
        {
            [RGB_COLD_WHITE_NAME] = 6500,
            [RGB_NATURAL_WHITE_NAME] = 4500,
            [RGB_WARM_WHITE_NAME] = 3000
        };

        /// <summary>
        /// Every known channel name.
        /// </summary>
        public static IEnumerable<string> ColorChannels => displayNames.Keys;

        private static string Squeeze(string name)
        {
            return new string(name.Where(c => !char.IsWhiteSpace(c) && c != '_' && c != '-').ToArray()).ToLowerInvariant();
        }

        /// <summary>
        /// The known channel name for a spelling of it ("ColdWhite", "cold_white"), or null.
        /// </summary>
        public static string CreateColorChannelName(string name)
        {
            if (string.IsNullOrWhiteSpace(name)) return null;
            string squeezed = Squeeze(name);
            return displayNames.Keys.FirstOrDefault(k => Squeeze(k) == squeezed);
        }

        /// <summary>
        /// The known channel name and its display name; an unknown channel keeps its (trimmed,
        /// lower case) name and has no display name.
        /// </summary>
        public static string CreateColorChannelName(string name, out string displayName)
        {
            string known = CreateColorChannelName(name);
            if (known != null)
            {
                displayName = displayNames[known];
                return known;
            }
            displayName = null;
            return name?.Trim().ToLowerInvariant();
        }

        /// <summary>
        /// The colour temperature in Kelvin of a white channel, or null.
        /// </summary>
        public static double? GetColortemp(string channelName)
        {
            string known = CreateColorChannelName(channelName);
            double k;
            if (known != null && colortemps.TryGetValue(known, out k)) return k;
            return null;
        }
    }
}
