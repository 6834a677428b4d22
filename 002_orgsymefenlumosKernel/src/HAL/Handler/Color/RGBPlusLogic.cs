/*
 * Computes the extra channel value P for an RGB-plus fixture from a LumosColor and a
 * CustomColorLogic. RGB passes through untouched, and ONLY mode also yields per-channel reduction
 * factors. calculate uses the logic argument, else the one given to the constructor, and
 * dispatches on Mode, which defaults to ADD; unknown modes fall back to NONE. A P already present
 * on the color under logic.ColorChannel marks the result as user set. HALSettings.RGBPlusWhiteUTP
 * decides whether that user value overrides the computed one or the larger of the two is kept.
 */
using System;
using org.symefen.lumos.Kernel.HAL;
using org.symefen.lumos.Kernel.PropertyType;
using LumosLIB.Kernel.Log;
using LumosLIB.Tools;

namespace org.symefen.lumos.Kernel.HAL.Handler.Color
{
    public class RGBPlusLogic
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
        private static readonly ILumosLog log = LumosLogger.getInstance<RGBPlusLogic>();
        #region member variables
        /// <summary>
        /// Fallback logic for calculate. It may be null, in which case every call must pass a logic
        /// or it throws.
        /// </summary>
        private readonly CustomColorLogic _backendColorLogic;
        #endregion

        #region constructor

        public RGBPlusLogic(CustomColorLogic logic = null)
        {
            _backendColorLogic = logic;
            Mode = ERGBPlusLogicHandling.ADD;
        }
        #endregion

        #region modes
        public ERGBPlusLogicHandling Mode { get; set; }

        public RGBPlusResultSet calculate(LumosColor color, CustomColorLogic logic = null)
        {
            if(color == null) throw new ArgumentNullException("color");
            if (logic == null) logic = _backendColorLogic;
            if (logic == null) throw new ArgumentNullException("logic");

            switch (Mode)
            {
                case ERGBPlusLogicHandling.NONE:
                    return calculateModeNone(color, logic);
                case ERGBPlusLogicHandling.ADD:
                    return calculateModeAdd(color, logic);
                case ERGBPlusLogicHandling.ONLY:
                    return calculateModeOnly(color, logic);
            }
            return calculateModeNone(color, logic);
        }

        /// <summary>
        /// No addon logic but still "set p value" of color if present.
        /// </summary>
        /// <param name="color">the color to use</param>
        /// <param name="logic">current color backend (null = default)</param>
        /// <returns>calculated rgb(p) result</returns>
        private RGBPlusResultSet calculateModeNone(LumosColor color, CustomColorLogic logic)
        {
            // Null when the color lacks that channel; the result then stores 0.
            double? p = color[logic.ColorChannel];
            bool userSet = p != null;
            return new RGBPlusResultSet(color.Red, color.Green, color.Blue, p ?? 0, Mode) { UserSet = userSet };
        }

        /// <summary>
        /// Additive multiple method
        /// </summary>
        /// <param name="color">the color to use</param>
        /// <param name="logic">current color backend (null = default)</param>
        /// <returns>calculated rgb(p) result</returns>
        private RGBPlusResultSet calculateModeAdd(LumosColor color, CustomColorLogic logic)
        {
            double? p = color[logic.ColorChannel];
            bool userSet = p != null;

            if (HALSettings.RGBPlusWhiteUTP)
            {
                // The user value wins, and the computed value only fills in when it is missing.
                // Example: user 0.2, computed 0.7 gives 0.2.
                p = p ?? logic.calculate(color.Hue, color.Saturation, color.Value);
            }
            else
            {
                // The larger value is kept, with a missing value counted as 0. Example: user 0.2,
                // computed 0.7 gives 0.7.
                double? calc = logic.calculate(color.Hue, color.Saturation, color.Value);
                if ((calc ?? 0) > (p ?? 0)) p = calc;
            }

            return new RGBPlusResultSet(color.Red, color.Green, color.Blue, p ?? 0, Mode) { UserSet = userSet };
        }

        /// <summary>
        /// Extended multiple method
        /// </summary>
        /// <param name="color">the color to use</param>
        /// <param name="logic">current color backend (null = default)</param>
        /// <returns>calculated rgb(p) result</returns>
        private RGBPlusResultSet calculateModeOnly(LumosColor color, CustomColorLogic logic)
        {
            double? p = color[logic.ColorChannel];
            bool userSet = p != null;

            double? calc = logic.calculate(color.Hue, color.Saturation, color.Value);

            // Same choice as ADD mode; this is the P reported in the result.
            double? pUsed = !HALSettings.RGBPlusWhiteUTP ? Math.Max(calc ?? 0, p ?? 0) : (p ?? calc);

            double? correctedP = pUsed ?? 0;
            if (HALSettings.RGBPlusWhiteUTP)
            {
                // With UTP, a user P above the computed one is capped for the reduction step only.
                correctedP = Math.Min(pUsed ?? 0, calc ?? 0);
            }

            // Example: P 0.6 at saturation 0.5 gives 0.3, so a reduced channel gets factor 0.7.
            // Grey colors (saturation 0) get no reduction.
            correctedP *= color.Saturation;

            double? rFactor = null, gFactor = null, bFactor = null;

            // Otherwise all three factors stay null, meaning no reduction.
            if (correctedP > 0 && !logic.LogicDisabled)
            {
                // Hue window from the logic; left greater than right means the window wraps
                // through 360/0.
                int left = logic.HueLeftBottom;
                int right = logic.HueRightBottom;

                if (LumosTools.Between(color.Hue, 0, 120) || LumosTools.Between(color.Hue, 240, 360))
                {
                    // Red is considered only in hues 0–120 and 240–360. Example: left 300, right
                    // 60, hue 20 takes the wrap branch via 0..right and reduces red.
                    if ((left < right && LumosTools.Between(color.Hue, left, right)) || (left > right && (LumosTools.Between(color.Hue, left, 360) || LumosTools.Between(color.Hue, 0, right))))
                        rFactor = 1 - correctedP;
                }

                if (LumosTools.Between(color.Hue, 0, 240))
                {
                    // Since hue is at most 240 here, only the 0..right half of a wrapping window
                    // is checked.
                    if ((left < right && LumosTools.Between(color.Hue, left, right)) || (left > right && LumosTools.Between(color.Hue, 0, right)))
                        gFactor = 1 - correctedP;
                }

                if (LumosTools.Between(color.Hue, 120, 360))
                {
                    // Since hue is at least 120 here, only the left..360 half of a wrapping window
                    // is checked.
                    if ((left < right && LumosTools.Between(color.Hue, left, right)) || (left > right && LumosTools.Between(color.Hue, left, 360)))
                        bFactor = 1 - correctedP;
                }
            }

            // P carries pUsed, not correctedP; correctedP only shapes the factors.
            return new RGBPlusResultSet(color.Red, color.Green, color.Blue, pUsed ?? 0, Mode)
                   {
                       R_ReductionFactor = rFactor,
                       G_ReductionFactor = gFactor,
                       B_ReductionFactor = bFactor,
                       UserSet = userSet
                   };
        }
        #endregion
    }
}
