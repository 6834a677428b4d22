/*
 * Maps a hue/saturation/value colour to one intensity for an extra colour channel, using four hue
 * corners that form a trapezoid on the hue circle. The shape is a rising ramp from HueLeftBottom
 * to HueLeftTop, a full-strength plateau up to HueRightTop, and a falling ramp to HueRightBottom.
 * Corners come from a constructor or from parseXmlNode, which starts from per-channel defaults
 * looked up by ColorChannelDisplayName and lets XML attributes override them. Every path that sets
 * corners ends in validateHueValuesAndThrow, which decides whether the logic is enabled; calculate
 * returns null while it is disabled.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using LumosLIB.Kernel.Log;
using org.symefen.lumos.Kernel.Exceptions;
using org.symefen.lumos.Kernel.PropertyType;

using LumosLIB.Tools.I18n;
using LumosLIB.Kernel;
using LumosLIB.Tools;

namespace org.symefen.lumos.Kernel.HAL.Handler.Color
{
    public class CustomColorLogic
    {
        private readonly RGBPlusLogic _rgbPlusLogic;

        private static readonly ILumosLog log = LumosLogger.getInstance(typeof(CustomColorLogic));

        public CustomColorLogic()
        {
            // RGBPlusLogic gets a back-reference to this instance; the other constructors chain
            // here, so it exists however the object is built.
            _rgbPlusLogic = new RGBPlusLogic(this);
        }

        public CustomColorLogic(Tuple<ushort, ushort, ushort, ushort, double> defaults) :
            this(defaults.Item1, defaults.Item2, defaults.Item3, defaults.Item4, defaults.Item5)
        {
        }

        public CustomColorLogic(ushort hueLeftBottom, ushort hueLeftTop, ushort hueRightTop, ushort hueRightBottom,
                                double maxIntensity = 1.0) : this()
        {
            HueLeftBottom = hueLeftBottom;
            HueLeftTop = hueLeftTop;
            HueRightBottom = hueRightBottom;
            HueRightTop = hueRightTop;
            MaxIntensity = maxIntensity.Limit(0.0, 1.0);

            // Corners are validated at once: out-of-range or misordered values throw from the
            // constructor, and all-equal values leave the logic disabled.
            validateHueValuesAndThrow();
        }

        public string ColorChannelDisplayName { get; set; }
        public string ColorChannel { get; set; }

        internal RGBPlusLogic RGBPlusLogic
        {
            get { return _rgbPlusLogic; }
        }

        public ushort HueLeftBottom { get; private set; }

        public ushort HueLeftTop { get; private set; }

        public ushort HueRightTop { get; private set; }

        public ushort HueRightBottom { get; private set; }

        public double MaxIntensity { get; private set; }

        /// <summary>
        /// -1 means no saturation rescaling, and any other value must pass Between(0, 1). In
        /// calculate a positive value divides the input saturation, and 0 skips the hue factor
        /// entirely.
        /// </summary>
        private double _saturation = -1;

        public double Saturation
        {
            get { return _saturation; }
            set
            {
                if (value != -1 && !value.Between(0, 1))
                    throw new ArgumentException("Saturation has to be between 0-1. To disable set -1");
                _saturation = value;
            }
        }

        /// <summary>
        /// -1 disables value rescaling; 0 makes calculate return 0, and a positive value divides
        /// the input value before it is limited to 0..1.
        /// </summary>
        private double _value = -1;

        public double Value
        {
            get { return _value; }
            set
            {
                if (value != -1 && !value.Between(0, 1))
                    throw new ArgumentException("Value has to be between 0-1. To disable set -1");
                _value = value;
            }
        }

        /// <summary>
        /// Yields the corners in ring order, which the order check in validateHueValuesAndThrow
        /// depends on.
        /// </summary>
        private IEnumerable<ushort> HueList
        {
            get
            {
                yield return HueLeftBottom;
                yield return HueLeftTop;
                yield return HueRightTop;
                yield return HueRightBottom;
            }
        }

        /// <summary>
        /// Starts true, so an instance from the parameterless constructor stays disabled until
        /// corners are set and validated.
        /// </summary>
        private bool _disabled = true;

        public bool LogicDisabled
        {
            get { return _disabled; }
        }

        public void parseXmlNode(XmlNode ddfnode)
        {
            if (ddfnode == null)
                throw new ArgumentNullException(nameof(ddfnode));

            ushort newHueLeftBottom = 0, newHueLeftTop = 0, newHueRightTop = 0, newHueRightBottom = 0;
            double newMaxIntensity = 1.0;

            // Defaults depend on ColorChannelDisplayName, so it must be set before parsing; with
            // no matching defaults all corners start at 0 and MaxIntensity at 1.0 unless
            // attributes supply them.
            var defaults = CustomColorLogicDefaults.GetDefaults(ColorChannelDisplayName);
            if (defaults != null)
            {
                newHueLeftBottom = defaults.Item1;
                newHueLeftTop = defaults.Item2;
                newHueRightTop = defaults.Item3;
                newHueRightBottom = defaults.Item4;
                newMaxIntensity = defaults.Item5;
            }

            // Each attribute is optional and overrides its default only when non-empty; text that
            // does not parse as ushort, or a maxIntensity outside 0..1, throws.
            try
            {
                var attrVal = ddfnode.GetAttributeIgnoreCase("hueLeftBottom");
                if (!string.IsNullOrEmpty(attrVal))
                    if (!ushort.TryParse(attrVal, out newHueLeftBottom))
                        throw XmlParseExceptionFactory.InvalidAttribute("hueLeftBottom", attrVal, ddfnode);
                attrVal = ddfnode.GetAttributeIgnoreCase("hueLeftTop");
                if (!string.IsNullOrEmpty(attrVal))
                    if (!ushort.TryParse(attrVal, out newHueLeftTop))
                        throw XmlParseExceptionFactory.InvalidAttribute("hueLeftTop", attrVal, ddfnode);
                attrVal = ddfnode.GetAttributeIgnoreCase("hueRightTop");
                if (!string.IsNullOrEmpty(attrVal))
                    if (!ushort.TryParse(attrVal, out newHueRightTop))
                        throw XmlParseExceptionFactory.InvalidAttribute("hueRightTop", attrVal, ddfnode);
                attrVal = ddfnode.GetAttributeIgnoreCase("hueRightBottom");
                if (!string.IsNullOrEmpty(attrVal))
                    if (!ushort.TryParse(attrVal, out newHueRightBottom))
                        throw XmlParseExceptionFactory.InvalidAttribute("hueRightBottom", attrVal, ddfnode);
                attrVal = ddfnode.GetAttributeIgnoreCase("maxIntensity");
                if (!string.IsNullOrEmpty(attrVal))
                    if (!(attrVal.TryConvertToDouble(out newMaxIntensity)) || !newMaxIntensity.Between(0.0, 1.0))
                        throw XmlParseExceptionFactory.InvalidAttribute("maxIntensity", attrVal, ddfnode);
            }
            catch (XmlParseException)
            {
                // On a parse error the corners are zeroed and the logic disabled before
                // rethrowing, so earlier corners never stay active; MaxIntensity keeps its
                // previous value.
                HueLeftBottom = HueLeftTop = HueRightTop = HueRightBottom = 0;
                _disabled = true;
                throw;
            }

            // Properties are assigned before validation because validateHueValuesAndThrow reads
            // them; its exceptions are rethrown as XmlParseException carrying the node.
            HueLeftBottom = newHueLeftBottom;
            HueLeftTop = newHueLeftTop;
            HueRightTop = newHueRightTop;
            HueRightBottom = newHueRightBottom;
            MaxIntensity = newMaxIntensity;
            try
            {
                validateHueValuesAndThrow();
            }
            catch (ArgumentOutOfRangeException argumentOutOfRangeException)
            {
                // ActualValue holds the corner string captured by validation before it zeroed the
                // corners.
                throw new XmlParseException(
                    Translatable._("Attributes {0} values are invalid: {3}. They have to be between \"{1}\" and \"{2}\"",
                           "\"hueLeftBottom\", \"hueLeftTop\", \"hueRightTop\", \"hueRightBottom\"", 0, 360,
                           argumentOutOfRangeException.ActualValue),
                    ddfnode);
            }
            catch (ArgumentException argumentException)
            {
                throw new XmlParseException(
                    Translatable._("Attributes {0} are invalid. They are not in the right order: {1}",
                           "\"hueLeftBottom\", \"hueLeftTop\", \"hueRightTop\", \"hueRightBottom\"", argumentException.ParamName),
                    ddfnode);
            }
        }

        /// <summary>
        /// Checks run in order: any corner above 360 throws and zeroes the corners, and all-equal
        /// corners or MaxIntensity below 0.01 only disable. Otherwise the corners must not decrease
        /// when walked around the ring from the smallest. Because the range check comes first, the
        /// all-zero state left after a failure counts as merely disabled.
        /// </summary>
        private void validateHueValuesAndThrow()
        {
            var hueValues = HueList.ToList();
            if (hueValues.Any(c => c > 360))
            {
                var argumentOutOfRangeException = new ArgumentOutOfRangeException("All", ToString(),
                    "Values need to be between 0 and 360. They are: " + this);
                HueLeftBottom = HueLeftTop = HueRightTop = HueRightBottom = 0;
                _disabled = true;
                throw argumentOutOfRangeException;
            }
            else if (hueValues.Same())
            {
                log.Info("Hue values are all the same in CustomColorLogic: {0}.", hueValues.First());
                _disabled = true;
            }
            else if (MaxIntensity < 0.01)
            {
                log.Info("MaxIntensity is 0 in CustomColorLogic.");
                _disabled = true;
            }
            else
            {
                var found = false;
                // IndexOf finds the first smallest corner. Example: 300, 350, 10, 40 starts at 10
                // and compares 10→40, 40→300, 300→350, none decreasing, so the range may wrap past
                // 0. Equal neighbours pass, as in 0, 45, 45, 60, and only three pairs are
                // compared.
                var minIndex = hueValues.IndexOf(hueValues.Min());
                for (var i = 0; i < hueValues.Count - 1 && !found; ++i)
                {
                    var item1 = hueValues[(minIndex + i) % hueValues.Count];
                    var item2 = hueValues[(minIndex + i + 1) % hueValues.Count];
                    if (item1 > item2)
                        found = true;
                }

                if (found)
                {
                    // Message and ParamName are built from ToString() before the corners are
                    // zeroed, so parseXmlNode can report the rejected values.
                    var argumentException = new ArgumentException("Values need to have right order. They are: " + ToString(), ToString());
                    HueLeftBottom = HueLeftTop = HueRightTop = HueRightBottom = 0;
                    _disabled = true;
                    throw argumentException;
                }
                _disabled = false;
            }
        }

        public RGBPlusResultSet calculate(LumosColor color)
        {
            if (color == null)
                throw new ArgumentNullException(nameof(color));

            // Whole-colour calculation is delegated to the RGBPlusLogic bound to this instance.
            var result = RGBPlusLogic.calculate(color, null);

            return result;
        }

        public double? calculate(double h, double s, double v)
        {
            if (!h.Between(0, 360))
                throw new ArgumentOutOfRangeException(nameof(h), h, "h (Hue) has to be between 0 and 360");
            if (!s.Between(0, 1))
                throw new ArgumentOutOfRangeException(nameof(s), s, "s (Saturation) has to be between 0 and 1");
            if (!v.Between(0, 1))
                throw new ArgumentOutOfRangeException(nameof(v), v, "v (Value) has to be between 0 and 1");

            // Arguments are range-checked first, so invalid input throws even while the logic is
            // disabled.
            if (LogicDisabled)
                return null;
            if (Value == 0)
                return 0;
            var v1 = v;
            var s1 = s;
            if (Value > 0)
            {
                v1 /= Value;
                v1 = v1.Limit(0.0, 1.0);
            }

            // Saturation 0 bypasses the hue trapezoid and returns s1 * v1 * MaxIntensity.
            if (Saturation != 0)
            {
                if (Saturation > 0)
                {
                    s1 /= Saturation;
                    s1 = s1.Limit(0.0, 1.0);
                }

                //HSV-> (h,s,v) <-> (H,S,V)
                double saturationFactor = 0; 

                // Each segment test has two forms: start < end for a plain range, and start > end
                // for a range crossing 0. A hue in no segment leaves the factor 0. With corners 0,
                // 45, 45, 60, h = 30 lies on the rising ramp, giving 30/45 ≈ 0.67. h = 50 skips
                // the empty plateau (45 to 45 matches neither form) and gives 1 − 5/15 ≈ 0.67. h =
                // 90 gives 0.
                if ((HueLeftBottom < HueLeftTop && h >= HueLeftBottom && h <= HueLeftTop)
                    || (HueLeftBottom > HueLeftTop && (h >= HueLeftBottom || h <= HueLeftTop)))
                {
                    var maxDiff = ColorTools.TrimHue(HueLeftTop - HueLeftBottom);
                    var diff = ColorTools.TrimHue(h - HueLeftBottom);
                    saturationFactor = (diff/maxDiff); 
                }
                else if ((HueLeftTop < HueRightTop && h > HueLeftTop && h < HueRightTop)
                         || (HueLeftTop > HueRightTop && (h > HueLeftTop || h < HueRightTop)))
                {
                    saturationFactor = 1;
                }
                else if ((HueRightTop < HueRightBottom && h >= HueRightTop && h <= HueRightBottom)
                         || (HueRightTop > HueRightBottom && (h >= HueRightTop || h <= HueRightBottom)))
                {
                    var maxDiff = ColorTools.TrimHue(HueRightBottom - HueRightTop);
                    var diff = ColorTools.TrimHue(h - HueRightTop);
                    saturationFactor = 1 - (diff/maxDiff);
                }

                return saturationFactor * s1 * v1 * MaxIntensity;
            }
            return s1 * v1 * MaxIntensity;
        }

        public override string ToString() {
            // Corner order matches HueList and appears in validation messages.
            return String.Format("{0}->{1}->{2}->{3}", HueLeftBottom, HueLeftTop, HueRightTop, HueRightBottom);
        }
    }
}
