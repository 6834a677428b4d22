/*
 * Carries a converted value between converters: the double vector, the type to convert back to,
 * optional per-index Max and Min arrays that must match the vector's length, and a free Tag for
 * data a converter needs on the way back. Value is a readonly reference to a mutable array, and
 * ApplyBoarders clamps it in place.
 */
using System;
using System.Linq;
using org.symefen.lumos.Kernel.Exceptions;
using LumosLIB.Tools;

namespace org.symefen.lumos.Kernel.PropertyType {
    public sealed class TypeConverterContext {
	   
	    public readonly double[] Value;
	    public readonly Type ConvertedType;
        public Object Tag;
        public bool[] ChangedIndexes;
        public bool[] IndexesToUse;
        public readonly double[] Max;
        public readonly double[] Min;
        
        public TypeConverterContext(double[] value, Type type) : this (value, type, null, null) { }

        public TypeConverterContext(double[] value, Type type, double[] max, double[] min) {
            if (value == null) {
                throw new ArgumentNullException("value");
            }
            if (type == null) {
                throw new ArgumentNullException("type");
            }
            Value = value;
            ConvertedType = type;
            if (max != null && max.Length != value.Length) {
                throw new ArgumentOutOfRangeException("max");
            }
            Max = max;
            if (min != null && min.Length != value.Length) {
                throw new ArgumentOutOfRangeException("min");
            }
            Min = min;
            // Defaults to lossless; converters that drop information set it to false.
            ConvertionLoseless = true;
        }

        public int Cardinality {
            get { return Value.Length; }
        }

        public bool ConvertionLoseless { get; set; }

        /// <summary>
        /// Max is applied before Min, so Min wins where they conflict: with Max 5 and Min 8, a
        /// value of 10 becomes 5, then 8.
        /// </summary>
        public void ApplyBoarders() {
            if (Max != null) {
                for (int i = 0; i < Value.Length; i++) {
                    Value[i] = Math.Min(Value[i], Max[i]);
                }
            } 
            if (Min != null) {
                for (int i = 0; i < Value.Length; i++) {
                    Value[i] = Math.Max(Value[i], Min[i]);
                }
            }
        }

        /// <summary>
        /// Copies the type, bounds, Tag and lossless flag but not ChangedIndexes or IndexesToUse; a
        /// newValue whose length differs from the template's bounds throws
        /// ArgumentOutOfRangeException.
        /// </summary>
        public static TypeConverterContext FromTemplate(TypeConverterContext template, double[] newValue) {
            return new TypeConverterContext(newValue, template.ConvertedType, template.Max, template.Min) {Tag = template.Tag, ConvertionLoseless = template.ConvertionLoseless};
        }
    }
}
