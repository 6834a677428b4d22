/*
 * Base for converters that map a property value to a vector of doubles and back. It holds an
 * optional range that subclasses apply with Limit; a missing bound becomes Double.MinValue or
 * Double.MaxValue, so that side is effectively open.
 */
using System;
using org.symefen.lumos.Kernel.Exceptions;
using LumosLIB.Tools;

namespace org.symefen.lumos.Kernel.PropertyType.Converter {
    public abstract class AbstractConverter : IPropertyTypeConverter {

        readonly double min;
        readonly double max;

        protected AbstractConverter() : this (null, null) { }

        protected AbstractConverter(double? min, double? max) {
            this.min = min ?? Double.MinValue;
            this.max = max ?? Double.MaxValue;
        }

        public abstract TypeConverterContext convertToDoubleVector(Object value);

        public abstract object convertFromDoubleVector(TypeConverterContext vector);

        public abstract int Cardinality { get; }

        public abstract Type[] SupportedTypes { get; }

        protected double Limit(double val) {
            return LumosTools.Limit(val, min, max);
        }
    }
}
