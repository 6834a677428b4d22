using LumosLIB.Tools;
using org.symefen.lumos.Kernel.DeviceProperties;
using org.symefen.lumos.Kernel.DeviceProperties.Base;
using org.symefen.lumos.Kernel.Exceptions;
using org.symefen.lumos.Kernel.HAL;
using org.symefen.lumos.Kernel.HAL.Handler;
using org.symefen.lumos.Kernel.PropertyType;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Xml;

namespace org.symefen.lumos.Kernel.HAL.Handler.Color
{
    /// <summary>
    /// Handler node for color channels.
    /// </summary>
    internal class CustomColorHandlerNode : AbstractRangesHandlerNode
    {

        private static readonly LumosLIB.Kernel.Log.ILumosLog log = LumosLIB.Kernel.Log.LumosLogger.getInstance<CustomColorHandlerNode>();

        private readonly CustomColorLogic _customColorLogic = new CustomColorLogic();

        /// <summary>
        /// Null means no temp attribute was given; the Colortemp getter then falls back to the
        /// constant for the channel name.
        /// </summary>
        private Kelvin? _colortemp = null;

        /// <summary>
        /// Default constructor
        /// </summary>
        protected CustomColorHandlerNode() : base(0d, 255d, EAddDefaultRangeType.NO_NESTED_HANDLERS, EZeroValueHandling.NORMAL, EDependencyBlockType.BY_TIMESTAMP)
        {
            // should not added to the children list of handlers
            // because childrenhandling is done in this class.
            IsHelperHandler = true;
        }

        /// <summary>
        /// Returns a new instance of this class.
        /// </summary>
        /// <returns>New instance of this class.</returns>
        public static CustomColorHandlerNode getDefaultInstance()
        {
            return new CustomColorHandlerNode(); 
        }

        /// <summary>
        /// Gettwhe the supported ranges.
        /// </summary>
        protected override IEnumerable<SupportedRanges> CheckedRanges
        {
            get {
                // Values outside 0 to 255 are reported as an error range, matching the bounds
                // passed to the base constructor.
                yield return SupportedRanges.CreateError(0d, 255d);
            }
        }

        /// <summary>
        /// See <see cref="PropertyHandlerNode.parseXmlNode(XmlElement)"/>.
        /// </summary>
        /// <param name="ddfnode">See <see cref="PropertyHandlerNode.parseXmlNode(XmlElement)"/>.</param>
        /// <exception cref="XmlParseException" />
        public override void parseXmlNode(XmlNode ddfnode)
        {
            // handle LED mix type.
            _customColorLogic.parseXmlNode(ddfnode);

            // Parsed before the ranges so a bad temp attribute fails the node before base parsing
            // runs.
            Colortemp = parseKelvin(ddfnode);

            // Read the ranges
            base.parseXmlNode(ddfnode);
        }

        /// <summary>
        /// See <see cref="PropertyHandlerNode.SingleHandleProperty"/>.
        /// </summary>
        protected override IDeviceProperty SingleHandleProperty
        {
            get { return null; }
        }


        /// <summary>
        /// Logic that should be used for calculating RGBW from a given value.
        /// </summary>
        public virtual ERGBPlusLogicHandling Mode
        {
            get { return _customColorLogic.RGBPlusLogic.Mode; }
            set { _customColorLogic.RGBPlusLogic.Mode = value; }
        }

        /// <summary>
        /// ColorTemp of LED or Null
        /// </summary>
        public Kelvin? Colortemp
        {
            // An explicit temp attribute wins over the per-channel default, so a white variant can
            // state its own temperature.
            get => _colortemp ?? LumosLIB.Kernel.ColorConstants.GetColortemp(ColorChannel); 
            set => _colortemp = value; 
        }

        /// <summary>
        /// Converts the settings in color values for handling node.
        /// </summary>
        /// <param name="color">Global set color value.</param>
        /// <param name="ctx">Current HAL handling context.</param>
        /// <param name="dimmer">Global set dimmer.</param>
        public RGBPlusResultSet handleLumosColorValue(LumosColor color, HALHandleContext ctx, double dimmer, double? ctValue = null)
        { 
            // Dimmer is a fraction from 0 to 1, not the 0 to 100 scale used by the dimmer property
            // elsewhere.
            if (!LumosTools.Between(dimmer, 0, 1)) throw new ArgumentOutOfRangeException(nameof(dimmer), dimmer, "dimmer has to be between 0 and 1");
            RGBPlusResultSet rgbplusColor = _customColorLogic.calculate(color);

            // when the rgbplus logic gives a value back, handle it
            if(rgbplusColor != null)
            {
                // P is the channel share from the mixing logic, from 0 to 1; the CT step may raise
                // it before dimming.
                var calcValue = rgbplusColor.P;

                if (ctValue != null)
                {
                    var ctCalcValue = UseCTValue(rgbplusColor.P, (double)ctValue, rgbplusColor.UserSet);
                    // P_CTAdjusted is written only when the CT value actually changed the result,
                    // so callers can tell an adjustment happened.
                    if (ctCalcValue != calcValue)
                    {
                        calcValue = ctCalcValue;
                        rgbplusColor.P_CTAdjusted = ctCalcValue;
                    }
                }

                // Dimming is applied after the CT adjustment, so a CT floor is scaled down by the
                // dimmer too.
                calcValue = calcValue * dimmer;

                // Maps 0..1 onto MinValue..MaxValue with rounding; for example 0.5 on 0..255 gives
                // 128.
                double tmpvalue = LumosTools.RuleOfThree(calcValue, 1d, 0d, this.MaxValue, this.MinValue, LumosTools.ERuleOfThreeBehavior.ROUND);
                var obj = handlePropertyValue(tmpvalue, ctx);
            }

            // Null means the mixing logic had nothing for this channel and no channel value was
            // sent.
            return rgbplusColor;
        }

        /// <summary>
        /// Method to override if the CT value has a special effect on the calculation of the RGBW value.
        /// </summary>
        /// <param name="calcValue"></param>
        /// <param name="ctValue"></param>
        /// <returns></returns>
        protected virtual double UseCTValue(double calcValue, double ctValue, bool userSet)
        {
            // A colour the user set is kept as is; otherwise the CT value acts as a floor, e.g. P
            // 0.2 with CT 0.6 gives 0.6.
            if (userSet)
                return calcValue; // dont change calulated value by preferences
            else
                return Math.Max(calcValue, ctValue);
        }

        /// <summary>
        /// The name of the represented color channel. Has to already exist in the static channel list <see cref="ColorConstants.ColorChannels"/>.
        /// </summary>
        public string ColorChannel
        {
            get { return _customColorLogic.ColorChannel; }
            set { _customColorLogic.ColorChannel = value; }
        }

        /// <summary>
        /// The name of the represented color channel. Is used for display purposes only. Has to already exist in the static channel list <see cref="ColorConstants.ColorChannels"/>.
        /// </summary>
        public string ColorChannelDisplayName
        {
            get { return _customColorLogic.ColorChannelDisplayName; }
            set { _customColorLogic.ColorChannelDisplayName = value; }
        }

        /// <summary>
        /// Tries to parse the kelvin value from an XML node.
        /// </summary>
        /// <param name="child">XML node to parse.</param>
        /// <returns>The parsed <see cref="Kelvin"/> or null.</returns>
        /// <exception cref="XmlParseException" />
        private static Kelvin? parseKelvin(XmlNode child)
        {
            String ctString = LumosTools.GetAttributeIgnoreCase(child, "temp");
            if (String.IsNullOrWhiteSpace(ctString))
                return null;
            try
            {
                // A lowercase k is accepted with a warning and turned into K; a bare number gets K
                // appended.
                if (ctString.EndsWith("k"))
                {
                    log.Warn("Error in DDF, please correct Kelvin Value and attach \"K\" instead of \"k\"");
                    ctString = ctString.TrimEnd('k') + "K";
                }
                else if (!ctString.EndsWith("K"))
                {
                    ctString += "K";
                }
                var e = new Kelvin(ctString);
                // Null, empty or negative temperatures are rejected like a parse failure.
                if (e.IsNull || e.IsEmpty || e.IsNegativ) throw new ArgumentException();
                return e;
            }
            catch (Exception)
            {
                // Any failure, including the one thrown just above, becomes an invalid temp
                // attribute error tied to this node.
                throw XmlParseExceptionFactory.InvalidAttribute("temp", child);
            }
        }
    }
}
