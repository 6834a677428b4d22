/*
 * Converts anything ColorTools.TryConvertToColor accepts into a vector of red, green and blue byte
 * values, and back into the recorded colour type. The protected helpers read and write three slots
 * at a given offset, so subclasses can pack several colours into one array.
 */
using LumosLIB.Tools;
using org.symefen.lumos.Kernel.Exceptions;
using System;
using System.Drawing;

namespace org.symefen.lumos.Kernel.PropertyType.Converter
{
    public class RGBColorConverter : AbstractColorConverter
    {
        public RGBColorConverter()
            : base(0, 255)
        {

        }
        public override TypeConverterContext convertToDoubleVector(Object value)
        {
            Color c;
            if (ColorTools.TryConvertToColor(value, out c))
            {
                // The input's runtime type is recorded, so a Color comes back as a Color and an
                // EnumColor as an EnumColor.
                return new TypeConverterContext(convertToDoubleVector(c, new double[3], 0), value.GetType());
            }

            throw new UnsupportedConvertionException("Value is no Color");
        }

        public override Object convertFromDoubleVector(TypeConverterContext vector)
        {
            if (vector.Value.Length == 3)
            {
                Color c = convertFromDoubleVector(vector.Value, 0);
                Object ret = getReturnValueFromColor(c, vector.ConvertedType);
                if (ret != null) return ret;
            }
            throw new UnsupportedConvertionException("Vector Cardinality != 3 or Type not compatible!");
        }

        public override int Cardinality
        {
            get { return 3; }
        }
        public override Type[] SupportedTypes
        {
            get
            {
                return new Type[] { typeof(System.Drawing.Color), typeof(EnumColor) };
            }
        }

        /// <summary>
        /// Writes into the caller's array and returns it. For example, Color (10, 20, 30) at
        /// startIndex 3 fills slots 3, 4 and 5.
        /// </summary>
        protected double[] convertToDoubleVector(Color c, double[] vector, int startIndex)
        {
            vector[startIndex] = c.R;
            vector[startIndex + 1] = c.G;
            vector[startIndex + 2] = c.B;
            return vector;
        }

        protected Color convertFromDoubleVector(double[] vector, int startIndex)
        {
            // Each slot goes through the inherited Limit before the int cast.
            return Color.FromArgb((int)Limit(vector[startIndex]), (int)Limit(vector[startIndex + 1]), (int)Limit(vector[startIndex + 2]));
        }

    }
}
