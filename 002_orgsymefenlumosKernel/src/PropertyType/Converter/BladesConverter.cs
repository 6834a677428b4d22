/*
 * Converts a Blades value to a flat vector of doubles and back again, with each blade contributing
 * its Trust followed by its Angle. convertToDoubleVector tags the vector with typeof(Blades).
 * convertFromDoubleVector accepts only a vector that carries that tag and has exactly eight
 * entries, which matches Cardinality.
 */
using org.symefen.lumos.Kernel.Exceptions;
using System;
using System.Linq;

namespace org.symefen.lumos.Kernel.PropertyType.Converter
{
    public class BladesConverter : AbstractConverter
    {
        public override TypeConverterContext convertToDoubleVector(object value)
        {
            if (value is Blades blades)
            {
                //convert blades to a double sequence
                var doubles = blades.SelectMany(c => new[] { c.Trust, c.Angle });
                // ToArray fixes the lazy sequence into an array. The typeof(Blades) tag is what
                // the reverse conversion checks.
                return new TypeConverterContext(doubles.ToArray(), typeof(Blades));
            }
            else
                throw new UnsupportedConvertionException("Value is not convertable to Double");
        }

        public override object convertFromDoubleVector(TypeConverterContext vector)
        {
            if (vector.Value.Length == 8 && vector.ConvertedType == typeof(Blades))     //8/2 = 4 => Blades have four blades
            {
                var blades = new Blades();
                var doubleIndex = 0;
                foreach (Blade blade in blades)
                {
                    // Pairs are read in the same enumeration order SelectMany wrote them. For
                    // example, the second blade gets Value[2] as trust and Value[3] as angle.
                    blade.SetTrustAngle(vector.Value[doubleIndex], vector.Value[doubleIndex + 1]);
                    doubleIndex += 2;
                }
                return blades;
            }
            else
                throw new UnsupportedConvertionException("Vector Cardinality != 8 or Type no Blades");
        }

        public override int Cardinality => 8;

        public override Type[] SupportedTypes => new[] { typeof(Blades) };
    }
}
