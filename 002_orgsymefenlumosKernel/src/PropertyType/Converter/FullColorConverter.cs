/*
 * Converts colours to and from a nine-slot vector holding red, green, blue, cyan, magenta, yellow,
 * hue, saturation and value, in that order. A LumosColor supplies its own component values and is
 * kept in Tag, so the reverse conversion edits a clone of it. Other inputs that ColorTools can
 * turn into a Color are measured with ColorTools.getColorComponent. Going back, the recorded type
 * picks the path, and ChangedIndexes picks which group of slots drives the result.
 */
using org.symefen.lumos.Kernel.PropertyType;
using LumosLIB.Tools;
using org.symefen.lumos.Kernel.Exceptions;
using System;
using System.Drawing;

namespace org.symefen.lumos.Kernel.PropertyType.Converter
{
    public class FullColorConverter : AbstractColorConverter
    {
        public FullColorConverter()
            : base(0, 255)
        {

        }
        public override TypeConverterContext convertToDoubleVector(Object value)
        {
            System.Drawing.Color c;

            if (value is LumosColor)
            {
                LumosColor lumos = (LumosColor)value;
                TypeConverterContext tcc1 = new TypeConverterContext(new double[] { lumos.Red, lumos.Green, lumos.Blue, lumos.Cyan, lumos.Magenta, lumos.Yellow, lumos.Hue, lumos.Saturation, lumos.Value }, typeof(LumosColor));
                tcc1.Tag = lumos;
                return tcc1;
            }
            // ConvertedType is the input's runtime type, so converting back returns a Color or
            // EnumColor to match what came in.
            if (ColorTools.TryConvertToColor(value, out c))
            {
                return new TypeConverterContext(
                    new double[] { 
                        ColorTools.getColorComponent(c, EColorComponent.RED), 
				        ColorTools.getColorComponent(c, EColorComponent.GREEN), 
				        ColorTools.getColorComponent(c, EColorComponent.BLUE), 
				        ColorTools.getColorComponent(c, EColorComponent.CYAN), 
				        ColorTools.getColorComponent(c, EColorComponent.MAGENTA),
				        ColorTools.getColorComponent(c, EColorComponent.YELLOW), 
				        ColorTools.getColorComponent(c, EColorComponent.HUE), 
				        ColorTools.getColorComponent(c, EColorComponent.SATURATION), 
				        ColorTools.getColorComponent(c, EColorComponent.VALUE)
                    }, value.GetType());
            }

            throw new UnsupportedConvertionException("Value is no Color");
        }

        public override Object convertFromDoubleVector(TypeConverterContext vector)
        {
            if (vector.Value.Length == 9)
            {
                // A LumosColor vector needs the Tag set by convertToDoubleVector, because the
                // result is a clone of that original with only some components overwritten.
                if (vector.ConvertedType == typeof(LumosColor))
                {
                    LumosColor val = (LumosColor)((LumosColor)vector.Tag).Clone();
                    // Without a ChangedIndexes array of matching length, only red, green and blue
                    // are written back.
                    if (vector.ChangedIndexes == null || vector.ChangedIndexes.Length == 0 || vector.ChangedIndexes.Length != vector.Value.Length)
                    {
                        val.Red = LumosTools.Limit(vector.Value[0], 0, 1);
                        val.Green = LumosTools.Limit(vector.Value[1], 0, 1);
                        val.Blue = LumosTools.Limit(vector.Value[2], 0, 1);
                    }
                    else
                    {
                        // Within each slot pair, a changed RGB channel beats its CMY partner. With
                        // indexes 0 and 3 both marked, only Red is set and the cyan slot is
                        // ignored.
                        if (vector.ChangedIndexes[0]) val.Red = LumosTools.Limit(vector.Value[0], 0, 1); else if (vector.ChangedIndexes[3]) val.Cyan = LumosTools.Limit(vector.Value[3], 0, 1);
                        if (vector.ChangedIndexes[1]) val.Green = LumosTools.Limit(vector.Value[1], 0, 1); else if (vector.ChangedIndexes[4]) val.Magenta = LumosTools.Limit(vector.Value[4], 0, 1);
                        if (vector.ChangedIndexes[2]) val.Blue = LumosTools.Limit(vector.Value[2], 0, 1); else if (vector.ChangedIndexes[5]) val.Yellow = LumosTools.Limit(vector.Value[5], 0, 1);
                        // Hue goes through ColorTools.TrimHue. Saturation and value are each
                        // written only when their own slot is marked.
                        if (vector.ChangedIndexes[6]) val.Hue = ColorTools.TrimHue(vector.Value[6]);
                        if (vector.ChangedIndexes[7]) val.Saturation = LumosTools.Limit(vector.Value[7], 0, 1);
                        if (vector.ChangedIndexes[8]) val.Value = LumosTools.Limit(vector.Value[8], 0, 1);
                    }
                    return val;
                }
                else
                {
                    Color c = convertFromDoubleVectorInternal(vector);
                    Object ret = getReturnValueFromColor(c, vector.ConvertedType);
                    if (ret != null) return ret;
                }
            }
            throw new UnsupportedConvertionException("Vector Cardinality != 9 or Type not compatible!");
        }

        private Color convertFromDoubleVectorInternal(TypeConverterContext vector)
        {
            // RGB drives the result when ChangedIndexes is missing, empty or of another length, or
            // when any of slots 0 to 2 changed.
            if (vector.ChangedIndexes == null || vector.ChangedIndexes.Length == 0 || vector.ChangedIndexes.Length != vector.Value.Length || vector.ChangedIndexes[0] || vector.ChangedIndexes[1] || vector.ChangedIndexes[2])
            {
                return Color.FromArgb((int)Limit(vector.Value[0]), (int)Limit(vector.Value[1]), (int)Limit(vector.Value[2]));
            }
            else if (vector.ChangedIndexes[3] || vector.ChangedIndexes[4] || vector.ChangedIndexes[5])
            {
                // CMY is read as the complement of RGB. If Limit leaves a cyan of 55 unchanged,
                // red becomes 255 - 55 = 200.
                int r = 255 - (int)Limit(vector.Value[3]);
                int g = 255 - (int)Limit(vector.Value[4]);
                int b = 255 - (int)Limit(vector.Value[5]);
                return Color.FromArgb(r, g, b);
            }
            else
            {
                // The colour comes from the hue, saturation and value slots only when no RGB or
                // CMY slot is marked.
                return ColorTools.FromHSV(Limit(vector.Value[6]), Limit(vector.Value[7]), Limit(vector.Value[8])).Value;
            }
        }

        public override int Cardinality
        {
            get { return 9; }
        }
        public override Type[] SupportedTypes
        {
            get
            {
                return new Type[] { typeof(System.Drawing.Color), typeof(EnumColor), typeof(LumosColor) };
            }
        }
    }
}
