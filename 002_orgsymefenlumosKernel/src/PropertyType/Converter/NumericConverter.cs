/*
 * Converts a value of one of ten built-in numeric types to a one-element vector, recording its
 * exact runtime type so the reverse converts back to that same type. The back conversions use
 * Convert, which rounds a fractional double to the nearest integer with halves going to even, and
 * throws OverflowException when the value does not fit: 2.5 becomes 2 as int, while 300.0 as byte
 * throws. The range held by the base is not applied here.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using org.symefen.lumos.Kernel.Exceptions;

namespace org.symefen.lumos.Kernel.PropertyType.Converter {
    public class NumericConverter : AbstractConverter {
        /// <summary>
        /// Only these types are accepted; decimal, char, bool and all others are rejected.
        /// </summary>
        private static readonly HashSet<Type> SUPPORTED_TYPES = new HashSet<Type>{typeof (int), typeof (uint)   ,typeof (short), typeof (ushort),
                                                                                 typeof (long), typeof (ulong),typeof (float), typeof (double),
                                                                                 typeof (sbyte),typeof (byte)};

        public override TypeConverterContext convertToDoubleVector(Object value) {
            // Null and boxed values of other types throw; a long or ulong of magnitude above 2^53
            // may lose precision in the double.
            if (value != null && SUPPORTED_TYPES.Contains(value.GetType())) {
                return new TypeConverterContext(new [] {Convert.ToDouble(value)}, value.GetType());
            }
            throw new UnsupportedConvertionException("Value is not convertable to Double");
        }

        public override Object convertFromDoubleVector(TypeConverterContext vector) {
            if (vector.Value.Length == 1 && SUPPORTED_TYPES.Contains(vector.ConvertedType)) {
                if (vector.ConvertedType == typeof(double)) {
                    // A double needs no conversion.
                    return vector.Value[0];
                }
                if (vector.ConvertedType == typeof(int)) {
                    return Convert.ToInt32(vector.Value[0]);
                }
                if (vector.ConvertedType == typeof(uint)) {
                    return Convert.ToUInt32(vector.Value[0]);
                }
                if (vector.ConvertedType == typeof(short)) {
                    return Convert.ToInt16(vector.Value[0]);
                }
                if (vector.ConvertedType == typeof(ushort)) {
                    return Convert.ToUInt16(vector.Value[0]);
                }
                if (vector.ConvertedType == typeof(long)) {
                    return Convert.ToInt64(vector.Value[0]);
                }
                if (vector.ConvertedType == typeof(ulong)) {
                    return Convert.ToUInt64(vector.Value[0]);
                }
                if (vector.ConvertedType == typeof(float)) {
                    // Narrowing to float does not throw; values beyond float range become
                    // infinity.
                    return Convert.ToSingle(vector.Value[0]);
                }
                if (vector.ConvertedType == typeof(sbyte)) {
                    return Convert.ToSByte(vector.Value[0]);
                }
                if (vector.ConvertedType == typeof(byte)) {
                    return Convert.ToByte(vector.Value[0]);
                }
                throw new UnsupportedConvertionException("Type was in SUPPORTED_TYPES, but value could not be converted. ConvertedType: "+vector.ConvertedType);
            }
            throw new UnsupportedConvertionException("Vector Cardinality != 1 or Type not double");
        }

        public override int Cardinality {
            get { return 1; }
        }

        public override Type[] SupportedTypes {
            // A new array on each call, so callers cannot alter the set.
            get { return SUPPORTED_TYPES.ToArray(); }
        }
    }
}
