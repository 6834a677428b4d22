/*
 * Converts colors to a one-element vector holding the hue, which is clamped on the way back to the
 * 0–360 range passed to the base. A LumosColor is kept as Tag, so the reverse clones it and
 * replaces only the hue, keeping its other components. Other color-like values are turned into a
 * Color, then into HSV, and are rebuilt from the hue at full saturation and value, so the result
 * is always marked lossy.
 */
using System;
using System.Drawing;
using org.symefen.lumos.Kernel.Exceptions;
using LumosLIB.Tools;

namespace org.symefen.lumos.Kernel.PropertyType.Converter {
    public class HueColorConverter : AbstractColorConverter {

        public HueColorConverter() : base(0, 360) { }

        public override TypeConverterContext convertToDoubleVector(Object value) {
            if (value is LumosColor) {
                return new TypeConverterContext(new double[]{((LumosColor) value).Hue}, typeof (LumosColor)) {ConvertionLoseless = false, Tag=value};
            }
            Color color;
            if (LumosLIB.Tools.ColorTools.TryConvertToColor(value, out color, true)) {
                HSV hsv = LumosLIB.Tools.HSVConverter.ColortoHSV(color);
                return new TypeConverterContext(new double[] { hsv.H }, value.GetType()) { ConvertionLoseless = false };
            }
            throw new UnsupportedConvertionException("Value is no Color");
        }

        public override object convertFromDoubleVector(TypeConverterContext vector) {
            if (vector.Value.Length == 1) {
                if (vector.ConvertedType == typeof(LumosColor)) {
                    LumosColor clone = (LumosColor) ((LumosColor)vector.Tag).Clone();
                    // This path uses TrimHue, not Limit, on the new hue.
                    clone.Hue = LumosLIB.Tools.ColorTools.TrimHue(vector.Value[0]);
                    return clone;
                }
                // Example: a hue of 120 stays 120 and 400 becomes 360 before the color is built.
                var col = LumosLIB.Tools.ColorTools.FromHSV(Limit(vector.Value[0]), 1, 1, 360, false).Value;
                Object result = getReturnValueFromColor(col, vector.ConvertedType);
                // A null result means the target type could not be produced, and control falls
                // through to the exception.
                if (result != null) {
                    return result;
                }
            }
            throw new UnsupportedConvertionException("Vector Cardinality != 1 or Type not compatible!");
        }

        public override int Cardinality {
            get { return 1; }
        }

        public override Type[] SupportedTypes {
            get {
                return new[] {typeof (Color), typeof (EnumColor), typeof (LumosColor)};
            }
        }
    }
}
