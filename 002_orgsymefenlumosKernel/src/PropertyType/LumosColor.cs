/*
 * Holds one beam colour made of four independent parts: a mixed colour, named extra emitter
 * channels, colour wheel slots, and the RGB the HAL produced. Every RGB, CMY or HSV write goes
 * through SetRGB or SetHSV, and each recomputes the other model at once, so both models stay in
 * step while _hsvSet records which one was written last. The extra channels live in a
 * case-insensitive dictionary, and a parallel set marks the ones the HAL calculated; the wheel
 * slots are a generic field plus a dictionary sorted by wheel index. GetSubValue and SetSubValue
 * route a sub-property name to one of these parts, and Clone, Equals and the Copy...To methods
 * walk the same fields.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Linq;
using LumosLIB.Tools;

namespace org.symefen.lumos.Kernel.PropertyType
{
    /// <summary>
    /// The colour value of a beam. It holds
    /// - a mixed colour, kept as RGB (0..1) and HSV (hue 0..360, saturation and value 0..1) in
    ///   step; CMY is 1 - RGB. IsColorSet tells whether a colour was set at all, IsHSVColorSet
    ///   whether it was last set through HSV (so faders keep the hue);
    /// - extra emitter channels ("W", "A", "UV"...) by name, each marked as set by the user or
    ///   calculated by the HAL;
    /// - colour wheel slots: a generic slot the HAL matches to the wheels, or a slot per wheel;
    /// - the RGB the HAL actually produced (Red_Adjusted...), when it differs.
    /// </summary>
    [Serializable]
    public class LumosColor : ILumosValue
    {
        /// <summary>
        /// Sub-properties of the colour wheels are named "Colorwheel n" (n = wheel index + 1).
        /// </summary>
        public const string COLORWHEEL_SUB_NAME = "Colorwheel";

        /// <summary>
        /// Only SetRGB and SetHSV write these six fields, and each writes all six together.
        /// </summary>
        private double _red, _green, _blue;
        private double _hue, _saturation, _value;
        /// <summary>
        /// _colorSet stays false until the first RGB, CMY or HSV write, and nothing here resets it.
        /// </summary>
        private bool _colorSet, _hsvSet;

        /// <summary>
        /// Channel names match regardless of case, so "w" and "W" are the same channel.
        /// </summary>
        private readonly Dictionary<string, double> _channels = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Names in this set are treated as HAL-calculated; it can also hold names that have no
        /// value in _channels.
        /// </summary>
        private readonly HashSet<string> _halCalculated = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        private EnumColor _genericColorwheelColor;
        /// <summary>
        /// Sorting by wheel index makes FirstColorwheelColor the lowest wheel and makes ToString
        /// list wheels in ascending order.
        /// </summary>
        private readonly SortedDictionary<int, EnumColor> _colorwheelColors = new SortedDictionary<int, EnumColor>();

        /// <summary>
        /// Each read builds a new instance, so callers may change the result freely.
        /// </summary>
        public static LumosColor White => FromColor(Color.White);
        public static LumosColor Black => FromColor(Color.Black);
        /// <summary>
        /// What a colour mixer shows on blackout.
        /// </summary>
        public static LumosColor BLACKOUT_VALUE => Black;
        /// <summary>
        /// What a colour mixer shows on highlight.
        /// </summary>
        public static LumosColor HIGHLIGHT_VALUE => White;

        public static LumosColor FromColor(Color color)
        {
            LumosColor c = new LumosColor();
            // Bytes are scaled to 0..1; for example, an R of 255 gives 1.0 and an R of 128 gives
            // about 0.502.
            c.SetRGB(color.R / 255.0, color.G / 255.0, color.B / 255.0);
            return c;
        }

        public static implicit operator LumosColor(Color color)
        {
            return FromColor(color);
        }

        public static int GetColorwheelIndex(string subName)
        {
            // Reads the last space-separated token as a 1-based number, so "Colorwheel 2" gives 1.
            // A name with no positive number, such as "Colorwheel", gives -1.
            return LumosDouble.WheelIndexFromSubName(subName);
        }

        #region mixed colour

        public bool IsColorSet => _colorSet;

        /// <summary>
        /// The HSV flag counts only once some colour has been set.
        /// </summary>
        public bool IsHSVColorSet => _colorSet && _hsvSet;

        public double Red
        {
            get { return _red; }
            // Each RGB setter passes the other two current channels back in, which recomputes HSV
            // and marks the colour as set through RGB.
            set { SetRGB(value, _green, _blue); }
        }

        public double Green
        {
            get { return _green; }
            set { SetRGB(_red, value, _blue); }
        }

        public double Blue
        {
            get { return _blue; }
            set { SetRGB(_red, _green, value); }
        }

        public double Cyan
        {
            get { return 1 - _red; }
            // CMY is stored as RGB, so setting Cyan to 0.25 sets Red to 0.75.
            set { Red = 1 - value; }
        }

        public double Magenta
        {
            get { return 1 - _green; }
            set { Green = 1 - value; }
        }

        public double Yellow
        {
            get { return 1 - _blue; }
            set { Blue = 1 - value; }
        }

        public double Hue
        {
            get { return _hue; }
            // HSV setters keep the other two HSV components as stored, not as derived from RGB, so
            // a hue survives a round through grey.
            set { SetHSV(value, _saturation, _value); }
        }

        public double Saturation
        {
            get { return _saturation; }
            set { SetHSV(_hue, value, _value); }
        }

        public double Value
        {
            get { return _value; }
            set { SetHSV(_hue, _saturation, value); }
        }

        /// <summary>
        /// Each channel becomes a byte. For example, 0.5 gives 127.5, which Math.Round rounds to
        /// even, giving 128.
        /// </summary>
        public Color ColorValue => Color.FromArgb(ToByte(_red), ToByte(_green), ToByte(_blue));

        /// <summary>
        /// Neither setter touches these values. Clone copies them, but Equals and GetHashCode
        /// ignore them.
        /// </summary>
        public double? Red_Adjusted { get; set; }
        public double? Green_Adjusted { get; set; }
        public double? Blue_Adjusted { get; set; }

        private static int ToByte(double d)
        {
            return (int)Math.Round(LumosTools.Limit(d, 0, 1) * 255);
        }

        private void SetRGB(double r, double g, double b)
        {
            _red = LumosTools.Limit(r, 0, 1);
            _green = LumosTools.Limit(g, 0, 1);
            _blue = LumosTools.Limit(b, 0, 1);
            // Example: SetRGB(1, 0.5, 0) gives max 1, min 0 and delta 1, so Value is 1, Saturation
            // is 1, and red is the max, giving hue 60 × 0.5 = 30.
            double max = Math.Max(_red, Math.Max(_green, _blue));
            double min = Math.Min(_red, Math.Min(_green, _blue));
            double delta = max - min;
            _value = max;
            // Black has max 0, so its saturation is set to 0 instead of dividing by zero.
            _saturation = max <= 0 ? 0 : delta / max;
            // A grey has no hue: the last hue is kept, so raising the saturation again restores it.
            if (delta > 0)
            {
                double h;
                // C# % keeps the sign, so when red is the max and blue exceeds green, h comes out
                // negative (e.g. -60 for (1, 0, 0.5)) and is handed to ColorTools.TrimHue.
                if (max == _red) h = 60 * (((_green - _blue) / delta) % 6);
                else if (max == _green) h = 60 * ((_blue - _red) / delta + 2);
                else h = 60 * ((_red - _green) / delta + 4);
                _hue = ColorTools.TrimHue(h);
            }
            _colorSet = true;
            // Any RGB write marks the colour as not set through HSV, even when the hue did not
            // change.
            _hsvSet = false;
        }

        private void SetHSV(double h, double s, double v)
        {
            // Example: SetHSV(120, 1, 0.5) gives c = 0.5, hh = 2 and x = 0. The branch hh < 3
            // gives g = 0.5, and with m = 0 the result is RGB (0, 0.5, 0).
            _hue = ColorTools.TrimHue(h);
            _saturation = LumosTools.Limit(s, 0, 1);
            _value = LumosTools.Limit(v, 0, 1);
            double c = _value * _saturation;
            double hh = _hue / 60.0;
            // x is the second-largest channel before the offset. It rises and falls inside each
            // 60° sector.
            double x = c * (1 - Math.Abs(hh % 2 - 1));
            double r = 0, g = 0, b = 0;
            if (hh < 1) { r = c; g = x; }
            else if (hh < 2) { r = x; g = c; }
            else if (hh < 3) { g = c; b = x; }
            else if (hh < 4) { g = x; b = c; }
            else if (hh < 5) { r = x; b = c; }
            else { r = c; b = x; }
            // m lifts all three channels so that the largest one equals Value.
            double m = _value - c;
            _red = r + m;
            _green = g + m;
            _blue = b + m;
            _colorSet = true;
            // The hue is stored as given, not recomputed from RGB, so a hue survives saturation 0.
            _hsvSet = true;
        }

        #endregion

        #region extra colour channels

        /// <summary>
        /// The value (0..1) of an extra emitter channel, or null if it isn't set; setting null
        /// removes it. A set value counts as set by the user until SetHALCalculated says otherwise.
        /// </summary>
        public double? this[string channel]
        {
            get
            {
                double v;
                // A null name returns null without a dictionary lookup.
                return channel != null && _channels.TryGetValue(channel, out v) ? v : (double?)null;
            }
            set
            {
                if (value == null)
                {
                    _channels.Remove(channel);
                    // Removing a channel also drops its HAL mark, so a later value counts as set
                    // by the user again.
                    _halCalculated.Remove(channel);
                }
                else
                {
                    // Overwriting a value keeps any existing HAL mark; only setting null clears
                    // it.
                    _channels[channel] = LumosTools.Limit(value.Value, 0, 1);
                }
            }
        }

        /// <summary>
        /// Returns a snapshot list, so callers can change channels while iterating over it.
        /// </summary>
        public IEnumerable<string> Colorchannels => _channels.Keys.ToList();

        /// <summary>
        /// True if any extra channel was set by the user (not calculated by the HAL).
        /// </summary>
        public bool IsColorchannelSet => _channels.Keys.Any(c => !_halCalculated.Contains(c));

        public void SetHALCalculated(string channel, bool halCalculated)
        {
            // The mark is kept whether or not the channel currently has a value.
            if (halCalculated)
                _halCalculated.Add(channel);
            else
                _halCalculated.Remove(channel);
        }

        /// <summary>
        /// Copies the extra channels into target; without overwrite the channels target already
        /// has are kept.
        /// </summary>
        public void CopyColorChannelValuesTo(LumosColor target, bool overwrite)
        {
            foreach (var kvp in _channels)
            {
                // Without overwrite, a channel the target already has keeps both its value and its
                // HAL mark.
                if (!overwrite && target._channels.ContainsKey(kvp.Key)) continue;
                target._channels[kvp.Key] = kvp.Value;
                // A copied channel takes the source's HAL mark and replaces the target's mark.
                target.SetHALCalculated(kvp.Key, _halCalculated.Contains(kvp.Key));
            }
        }

        #endregion

        #region colour wheels

        public EnumColor GenericColorwheelColor => _genericColorwheelColor;

        public bool HasExplicitColorwheelColors => _colorwheelColors.Count > 0;

        /// <summary>
        /// This is the slot of the lowest wheel index, or null if no wheel has a slot.
        /// </summary>
        internal EnumColor FirstColorwheelColor => _colorwheelColors.Values.FirstOrDefault();

        /// <summary>
        /// True only when the generic slot is set and no wheel has its own slot.
        /// </summary>
        public bool HasOnlyGenericColorwheelColor => _genericColorwheelColor != null && _colorwheelColors.Count == 0;

        /// <summary>
        /// The slot set for the given wheel, or null.
        /// </summary>
        public EnumColor GetValueFor(int colorwheelIndex)
        {
            EnumColor c;
            return _colorwheelColors.TryGetValue(colorwheelIndex, out c) ? c : null;
        }

        /// <summary>
        /// Sets (null: removes) the slot of a wheel; a negative index sets the generic slot.
        /// Returns true if it changed.
        /// </summary>
        public bool SetColorwheelValue(int colorwheelIndex, EnumColor color)
        {
            if (colorwheelIndex < 0)
            {
                // Static Equals handles nulls, so setting null on an empty generic slot reports no
                // change.
                if (Equals(_genericColorwheelColor, color)) return false;
                _genericColorwheelColor = color;
                return true;
            }
            // Removing a slot that does not exist returns false, because the lookup already yields
            // null.
            if (Equals(GetValueFor(colorwheelIndex), color)) return false;
            if (color == null)
                _colorwheelColors.Remove(colorwheelIndex);
            else
                _colorwheelColors[colorwheelIndex] = color;
            return true;
        }

        public void ClearColorwheelValues()
        {
            _genericColorwheelColor = null;
            _colorwheelColors.Clear();
        }

        /// <summary>
        /// Copies the wheel slots into target; without overwrite the slots target already has are
        /// kept.
        /// </summary>
        public void CopyColorwheelValuesTo(LumosColor target, bool overwrite)
        {
            // Without overwrite, the generic slot is filled only if the target's slot is empty; a
            // null source slot never clears the target.
            if (_genericColorwheelColor != null && (overwrite || target._genericColorwheelColor == null))
                target._genericColorwheelColor = _genericColorwheelColor;
            foreach (var kvp in _colorwheelColors)
            {
                if (!overwrite && target._colorwheelColors.ContainsKey(kvp.Key)) continue;
                target._colorwheelColors[kvp.Key] = kvp.Value;
            }
        }

        #endregion

        public object Clone()
        {
            // The wheel slots and generic slot are copied as references, so the clone shares the
            // same EnumColor objects.
            LumosColor c = new LumosColor
            {
                _red = _red, _green = _green, _blue = _blue,
                _hue = _hue, _saturation = _saturation, _value = _value,
                _colorSet = _colorSet, _hsvSet = _hsvSet,
                _genericColorwheelColor = _genericColorwheelColor,
                Red_Adjusted = Red_Adjusted, Green_Adjusted = Green_Adjusted, Blue_Adjusted = Blue_Adjusted
            };
            foreach (var kvp in _channels) c._channels[kvp.Key] = kvp.Value;
            // HAL marks are copied as well, including marks on names that have no value.
            c._halCalculated.UnionWith(_halCalculated);
            foreach (var kvp in _colorwheelColors) c._colorwheelColors[kvp.Key] = kvp.Value;
            return c;
        }

        /// <summary>
        /// Parts: the components by name or letter (red/r ... value/v), the wheels
        /// ("Colorwheel n") and the extra channels.
        /// </summary>
        public object GetSubValue(string subName)
        {
            // Component names are checked first, so an extra channel named "r", "red", "h" and so
            // on can't be reached through sub-values.
            EColorComponent? component = ComponentFromName(subName);
            if (component != null) return ColorTools.getColorComponent(this, component.Value);
            // With no positive number after the prefix, the index is -1; GetValueFor(-1) returns
            // null, and the generic slot is not returned here.
            if (subName != null && subName.StartsWith(COLORWHEEL_SUB_NAME, StringComparison.OrdinalIgnoreCase))
                return GetValueFor(GetColorwheelIndex(subName));
            return this[subName];
        }

        public bool SetSubValue(string subName, object value)
        {
            if (subName != null && subName.StartsWith(COLORWHEEL_SUB_NAME, StringComparison.OrdinalIgnoreCase))
            {
                int index = GetColorwheelIndex(subName);
                EnumColor ec = value as EnumColor;
                // Only a non-null EnumColor on a numbered wheel is accepted, so this path can
                // neither clear a slot nor set the generic one.
                return index >= 0 && ec != null && SetColorwheelValue(index, ec);
            }
            double d;
            // A value that does not convert to a double is refused before any component or channel
            // is touched.
            if (!LumosTools.TryConvertToDouble(value, out d)) return false;
            EColorComponent? component = ComponentFromName(subName);
            if (component != null)
            {
                // An unchanged component counts as no change only once a colour is set. Writing
                // Red = 0 on an unset colour still sets the colour and returns true.
                if (ColorTools.getColorComponent(this, component.Value) == d && _colorSet) return false;
                switch (component.Value)
                {
                    case EColorComponent.RED: Red = d; break;
                    case EColorComponent.GREEN: Green = d; break;
                    case EColorComponent.BLUE: Blue = d; break;
                    case EColorComponent.CYAN: Cyan = d; break;
                    case EColorComponent.MAGENTA: Magenta = d; break;
                    case EColorComponent.YELLOW: Yellow = d; break;
                    case EColorComponent.HUE: Hue = d; break;
                    case EColorComponent.SATURATION: Saturation = d; break;
                    case EColorComponent.VALUE: Value = d; break;
                }
                return true;
            }
            // A missing channel reads as null, which never equals d, so the first write always
            // counts as a change.
            if (subName == null || this[subName] == d) return false;
            this[subName] = d;
            return true;
        }

        private static EColorComponent? ComponentFromName(string name)
        {
            switch ((name ?? string.Empty).ToLowerInvariant())
            {
                case "r": case "red": return EColorComponent.RED;
                case "g": case "green": return EColorComponent.GREEN;
                case "b": case "blue": return EColorComponent.BLUE;
                case "c": case "cyan": return EColorComponent.CYAN;
                case "m": case "magenta": return EColorComponent.MAGENTA;
                case "y": case "yellow": return EColorComponent.YELLOW;
                case "h": case "hue": return EColorComponent.HUE;
                case "s": case "saturation": return EColorComponent.SATURATION;
                case "v": case "value": return EColorComponent.VALUE;
                default: return null;
            }
        }

        public override bool Equals(object obj)
        {
            LumosColor other = obj as LumosColor;
            if (other == null) return false;
            // The hue is compared only in HSV mode, because in RGB mode it is derived or left over
            // from greys. The Adjusted values and HAL marks are not compared.
            return other._colorSet == _colorSet && other._hsvSet == _hsvSet
                && other._red == _red && other._green == _green && other._blue == _blue
                && (!_hsvSet || other._hue == _hue)
                && Equals(other._genericColorwheelColor, _genericColorwheelColor)
                && other._colorwheelColors.Count == _colorwheelColors.Count
                && _colorwheelColors.All(kvp => Equals(other.GetValueFor(kvp.Key), kvp.Value))
                && other._channels.Count == _channels.Count
                && _channels.All(kvp => other[kvp.Key] == kvp.Value);
        }

        public override int GetHashCode()
        {
            // The hash uses only the rounded RGB and the part counts, which equal colours share.
            return ColorValue.ToArgb() ^ _channels.Count * 397 ^ _colorwheelColors.Count * 31;
        }

        public override string ToString()
        {
            List<string> parts = new List<string>();
            // A colour set through HSV prints its HSV components; otherwise the byte RGB is handed
            // to EnumColor.ColorToString.
            if (_colorSet)
                parts.Add(_hsvSet
                    ? string.Format(CultureInfo.InvariantCulture, "HSV({0:0.#}, {1:0.###}, {2:0.###})", _hue, _saturation, _value)
                    : EnumColor.ColorToString(ColorValue));
            parts.AddRange(_channels.Select(kvp => string.Format(CultureInfo.InvariantCulture, "{0}: {1:0.###}", kvp.Key, kvp.Value)));
            if (_genericColorwheelColor != null) parts.Add(_genericColorwheelColor.ToString());
            // Wheel slots print with 1-based numbers, matching the "Colorwheel n" sub-names.
            parts.AddRange(_colorwheelColors.Select(kvp => (kvp.Key + 1) + ": " + kvp.Value));
            return string.Join(", ", parts);
        }
    }
}
