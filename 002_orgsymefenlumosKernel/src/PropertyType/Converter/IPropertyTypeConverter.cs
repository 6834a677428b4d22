using LumosLIB.Attributes;
using System;

namespace org.symefen.lumos.Kernel.PropertyType.Converter
{
    /// <summary>
    /// Converter for converting proprietary data to double, and back again. To be exposed by a property type.
    /// </summary>
    [AssemblyScanInterface]
    public interface IPropertyTypeConverter
    {
        /// <summary>
        /// Convert a compatible value to TypeConverterContext.
        /// </summary>
        /// <returns>A double if success, null otherwise.</returns>
        TypeConverterContext convertToDoubleVector(object value);

        /// <summary>
        /// Convert a double value to a type that is compatible with your property type.
        /// </summary>
        /// <param name="vector">A vector of 1-n doubles.</param>
        /// <returns>Object if success, null otherwise.</returns>
        object convertFromDoubleVector(TypeConverterContext vector);

        /// <summary>
        /// The cardinality (dimension) of the double array returned by the conversion method.
        /// Note: Do not use clone() to produce a clone of a property type to be converted, instead use the value returned by getting Value!
        /// </summary>
        int Cardinality { get; }

        /// <summary>
        /// The supported types which this method can work on.
        /// </summary>
        Type[] SupportedTypes { get; }
    }
}
