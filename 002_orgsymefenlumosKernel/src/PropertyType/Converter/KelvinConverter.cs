/*
 * Maps a Kelvin value to a one-slot vector through its double conversion, and maps it back by
 * truncating to int.
 */
using org.symefen.lumos.Kernel.PropertyType;
using org.symefen.lumos.Kernel.Exceptions;
using System;

namespace org.symefen.lumos.Kernel.PropertyType.Converter
{
    public class KelvinConverter : AbstractConverter
    {
        public override TypeConverterContext convertToDoubleVector(Object value)
        {
            // Any other input, including a plain int or double, throws
            // UnsupportedConvertionException.
            if (value is Kelvin)
            {
                Kelvin k = (Kelvin)value;
                return new TypeConverterContext(new double[] { (double)k }, typeof(Kelvin));
            }
            throw new UnsupportedConvertionException("Value is not convertable to Double");
        }
        public override Object convertFromDoubleVector(TypeConverterContext vector)
        {
            // Only a one-slot vector recorded as Kelvin is accepted. The int cast drops the
            // fraction, so 3200.7 builds new Kelvin(3200).
            if (vector.Value.Length == 1 && vector.ConvertedType == typeof(Kelvin))
            {
                return new Kelvin((int)vector.Value[0]);
            }
            throw new UnsupportedConvertionException("Vector Cardinality != 1 or Type not compatible");
        }
        public override int Cardinality
        {
            get { return 1; }
        }
        public override Type[] SupportedTypes
        {
            get
            {
                return new Type[] { typeof(Kelvin) };
            }
        }
    }
}
