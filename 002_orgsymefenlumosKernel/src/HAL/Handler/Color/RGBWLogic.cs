/*
 * Derives a white channel from RGB, as doubles in calculate or as bytes in calculateByte. The
 * white candidate is the minimum of R, G and B. ADD_W keeps RGB unchanged, ONLY_W also subtracts
 * the white from RGB, and NONE passes RGB through with only the color's own "w". Mode defaults to
 * ONLY_W. Only the double path reads a user "w" value and HALSettings.RGBPlusWhiteUTP.
 */
using System;
using LumosLIB.Kernel.Log;
using LumosLIB.Tools;
using org.symefen.lumos.Kernel.PropertyType;
using org.symefen.lumos.Kernel.HAL;

namespace org.symefen.lumos.Kernel.HAL.Handler.Color
{
    public class RGBWLogic
    {
        /// <summary>
        /// The logger to write logs to log files, windows etc
        /// <list type="bullet">
        /// <item>TRACE: /</item>
        /// <item>DEBUG: /</item>
        /// <item>INFO: /</item>
        /// <item>WARN: /</item>
        /// <item>ERROR: /</item>
        /// <item>FATAL: /</item>
        /// </list>
        /// </summary>
        // ReSharper disable once InconsistentNaming
        private static readonly ILumosLog log = LumosLogger.getInstance<RGBWLogic>();

        public RGBWLogic()
        {
            Mode = ERGBWLogicHandling.ONLY_W;
        }
        public ERGBWLogicHandling Mode { get; set; }

        public RGBWResultSet<double> calculate(LumosColor color)
        {
            if (color == null) throw new ArgumentNullException("color");

            switch (Mode)
            {
                case ERGBWLogicHandling.NONE:
                    return calculateModeNone(color);
                case ERGBWLogicHandling.ADD_W:
                    return calculateModeAddWhite(color);
                case ERGBWLogicHandling.ONLY_W:
                    return calculateModeOnlyWhite(color);
            }
            return calculateModeNone(color);
        }

        /// <summary>
        /// No addon logic but still "set w value" of color if present.
        /// </summary>
        /// <param name="color">the color to use</param>
        /// <returns>calculated rgb(w) result</returns>
        private RGBWResultSet<double> calculateModeNone(LumosColor color)
        {
            double? w = color["w"];
            bool userSet = w != null;
            return new RGBWResultSet<double>(color.Red, color.Green, color.Blue, w ?? 0) { UserSet = userSet };
        }

        /// <summary>
        /// Additive white method
        /// </summary>
        /// <param name="color">the color to use</param>
        /// <returns>calculated rgb(w) result</returns>
        private RGBWResultSet<double> calculateModeAddWhite(LumosColor color)
        {
            // Example: RGB 0.8, 0.5, 0.3 gives 0.3.
            double w = Math.Min(color.Red, Math.Min(color.Green, color.Blue));
            double? wUp = color["w"];
            bool userSet = wUp != null;
            if (HALSettings.RGBPlusWhiteUTP)
            {
                // With UTP the user w replaces the computed one; otherwise the larger of the two
                // is kept.
                w = wUp ?? w;
            }
            else
                w = Math.Max(w, wUp ?? 0.0);
            return new RGBWResultSet<double>(color.Red, color.Green, color.Blue, w) { UserSet = userSet };
        }

        /// <summary>
        /// Extended white method
        /// </summary>
        /// <param name="color">the color to use</param>
        /// <returns>calculated rgb(w) result</returns>
        private RGBWResultSet<double> calculateModeOnlyWhite(LumosColor color)
        {
            double w = Math.Min(color.Red, Math.Min(color.Green, color.Blue));
            double? wUp = color["w"];
            bool userSet = wUp != null;
            double wUse = !HALSettings.RGBPlusWhiteUTP ? Math.Max(w, wUp ?? 0.0) : (wUp ?? w);
            double wOffset = w;
            // With UTP, a user w below the minimum subtracts only that much. Example: RGB 0.8,
            // 0.5, 0.3 with user w 0.1 gives 0.7, 0.4, 0.2 and W 0.1. Without UTP, W is 0.3 and
            // RGB becomes 0.5, 0.2, 0.
            if (HALSettings.RGBPlusWhiteUTP)
            {
                wOffset = Math.Min(wUse, w);
            }
            // Limit keeps each corrected channel within 0..1.
            double correctedR = LumosTools.Limit(color.Red - wOffset, 0, 1);
            double correctedG = LumosTools.Limit(color.Green - wOffset, 0, 1);
            double correctedB = LumosTools.Limit(color.Blue - wOffset, 0, 1);
            return new RGBWResultSet<double>(correctedR, correctedG, correctedB, wUse) { UserSet = userSet };
        }

        /// <summary>
        /// Byte variant: no user w, no UTP, and NONE yields W 0.
        /// </summary>
        public RGBWResultSet<byte> calculateByte(byte r, byte g, byte b)
        {
            switch (Mode)
            {
                case ERGBWLogicHandling.NONE:
                    return new RGBWResultSet<byte>(r, g, b, 0);
                case ERGBWLogicHandling.ADD_W:
                    return calculateByteModeAddWhite(r, g, b);
                case ERGBWLogicHandling.ONLY_W:
                    return calculateByteModeOnlyWhite(r, g, b);
            }
            return new RGBWResultSet<byte>(r, g, b, 0);
        }

        private RGBWResultSet<byte> calculateByteModeAddWhite(byte r, byte g, byte b)
        {
            byte w = Math.Min(r, Math.Min(g, b));
            return new RGBWResultSet<byte>(r, g, b, w);
        }

        private RGBWResultSet<byte> calculateByteModeOnlyWhite(byte r, byte g, byte b)
        {
            byte w = Math.Min(r, Math.Min(g, b));
            // The casts cannot wrap because w is the minimum. Example: 200, 120, 50 gives 150, 70,
            // 0 with W 50.
            return new RGBWResultSet<byte>((byte)(r - w), (byte)(g - w), (byte)(b - w), w);
        }
    }
}
