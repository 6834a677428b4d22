/*
 * Converts a LumosDouble to a one-slot vector tagged with the LumosDouble type. It turns such a
 * vector back by casting its double to LumosDouble.
 */
using org.symefen.lumos.Kernel.PropertyType;
using org.symefen.lumos.Kernel.Exceptions;
using System;

namespace org.symefen.lumos.Kernel.PropertyType.Converter
{
    public class LumosDoubleConverter : AbstractConverter
    {
        public override TypeConverterContext convertToDoubleVector(Object value)
        {
            LumosDouble obj = value as LumosDouble;
            // A null input, a non-LumosDouble input, or one whose MinValue has no value throws
            // UnsupportedConvertionException.
            if (obj != null && obj.MinValue.HasValue)
            {
                return new TypeConverterContext(new double[] { (double)obj.MinValue.Value }, typeof(LumosDouble)); ;
            }
            throw new UnsupportedConvertionException("Value is not convertable to Double");
        }
        public override Object convertFromDoubleVector(TypeConverterContext vector)
        {
            // Any other length or recorded type throws, so a vector from another converter is
            // never turned into a LumosDouble here.
            if (vector.Value.Length == 1 && vector.ConvertedType == typeof(LumosDouble))
            {
                return (LumosDouble)vector.Value[0];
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
                return new Type[] { typeof(LumosDouble) };
            }
        }
    }
}
