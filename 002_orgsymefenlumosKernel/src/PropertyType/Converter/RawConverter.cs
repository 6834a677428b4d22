/*
 * Exposes only the Value of a Raw as a one-slot vector. Going back, it writes the new number into
 * a clone of the original Raw kept in Tag.
 */
using org.symefen.lumos.Kernel.PropertyType;
using org.symefen.lumos.Kernel.Exceptions;
using System;

namespace org.symefen.lumos.Kernel.PropertyType.Converter
{
    public class RawConverter : AbstractConverter
    {
        public override TypeConverterContext convertToDoubleVector(Object value)
        {
            Raw obj = value as Raw;
            if (obj != null)
            {
                TypeConverterContext tcc = new TypeConverterContext(new double[] { obj.Value }, typeof(Raw));
                // Marked as lossy because the vector leaves out every other field of the Raw.
                tcc.ConvertionLoseless = false;
                tcc.Tag = value;
                return tcc;
            }
            throw new UnsupportedConvertionException("Value is not convertable to Double");
        }
        public override Object convertFromDoubleVector(TypeConverterContext vector)
        {
            if (vector.Value.Length == 1 && vector.ConvertedType == typeof(Raw))
            {
                // Needs the context built by convertToDoubleVector. The clone keeps the original's
                // other fields, and only Value changes.
                Raw val = (Raw)((Raw)vector.Tag).Clone();
                val.Value = vector.Value[0];
                return val;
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
                return new Type[] { typeof(Raw) };
            }
        }
    }
}
