/*
 * Maps bool and LumosBoolean to a one-slot vector and back. It records the source type so the
 * reverse conversion returns the same kind of value.
 */
using org.symefen.lumos.Kernel.PropertyType;
using org.symefen.lumos.Kernel.Exceptions;
using System;

namespace org.symefen.lumos.Kernel.PropertyType.Converter
{
    public class BooleanConverter : AbstractConverter
    {
        public override TypeConverterContext convertToDoubleVector(Object value)
        {
            if (value is bool)
            {
                double d = ((bool)value) ? 100 : 0;
                return new TypeConverterContext(new double[] { d }, typeof(bool));
            }

            // A LumosBoolean is read through its explicit bool conversion and gets the same
            // encoding: 100 for true, 0 for false.
            LumosBoolean obj = value as LumosBoolean;
            if (obj != null)
            {
                double d = ((bool)obj) ? 100 : 0;
                return new TypeConverterContext(new double[] { d }, typeof(LumosBoolean));
            }
            throw new UnsupportedConvertionException("Value is not convertable to Double");
        }
        public override Object convertFromDoubleVector(TypeConverterContext vector)
        {
            // Any value of 1 or more counts as true, so 100 comes back as true and 0.5 as false. A
            // vector of another length, or one recorded with another type, throws.
            if (vector.Value.Length == 1)
            {
                if (vector.ConvertedType == typeof(bool)) return (vector.Value[0]) >= 1;
                if (vector.ConvertedType == typeof(LumosBoolean)) return ((vector.Value[0]) >= 1 ? LumosBoolean.TRUE : LumosBoolean.FALSE);
            }
            throw new UnsupportedConvertionException("Vector Cardinality != 1 or Type not bool / LumosBoolean");
        }
        public override int Cardinality
        {
            get { return 1; }
        }
        public override Type[] SupportedTypes
        {
            get
            {
                return new Type[] { typeof(bool), typeof(LumosBoolean) };
            }
        }
    }
}
