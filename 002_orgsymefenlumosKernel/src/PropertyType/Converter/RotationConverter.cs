/*
 * Exposes only the Speed of a Rotation as a one-slot vector. Going back, it sets the new speed on
 * a clone of the original Rotation carried in Tag.
 */
using org.symefen.lumos.Kernel.PropertyType;
using org.symefen.lumos.Kernel.Exceptions;
using System;

namespace org.symefen.lumos.Kernel.PropertyType.Converter
{
    public class RotationConverter : AbstractConverter
    {
        public override TypeConverterContext convertToDoubleVector(Object value)
        {
            Rotation obj = value as Rotation;
            if (obj != null)
            {
                TypeConverterContext tcc = new TypeConverterContext(new double[] { obj.Speed }, typeof(Rotation));
                // Flagged as lossy because every field except Speed is left out of the vector.
                tcc.ConvertionLoseless = false;
                tcc.Tag = value;
                return tcc;
            }
            throw new UnsupportedConvertionException("Value is not convertable to Double");
        }
        public override Object convertFromDoubleVector(TypeConverterContext vector)
        {
            if (vector.Value.Length == 1 && vector.ConvertedType == typeof(Rotation))
            {
                // Works only on a context from convertToDoubleVector, whose Tag holds the source.
                // The clone keeps the other fields, and only Speed is replaced.
                Rotation val = (Rotation)((Rotation)vector.Tag).Clone();
                val.Speed = vector.Value[0];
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
                return new Type[] { typeof(Rotation) };
            }
        }
    }
}
