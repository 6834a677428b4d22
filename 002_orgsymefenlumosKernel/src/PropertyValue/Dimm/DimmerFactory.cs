using System;
using org.symefen.lumos.Kernel.PropertyType.Converter;

namespace org.symefen.lumos.Kernel.PropertyValue.Dimm {
    /// <summary>
    /// A Factory for <see cref="IPropertyValueDimmer"/>
    /// </summary>
    public static class DimmerFactory {
        /// <summary>
        /// Creates a <see cref="IPropertyValueDimmer"/> for the supplied Type
        /// </summary>
        /// <exception cref="ArgumentNullException">valueType is null</exception>
        /// <returns>A <see cref="IPropertyValueDimmer"/></returns>
        /// <returns>null, if the type is unknown</returns>
        public static IPropertyValueDimmer CreateDimmer(Type valueType) {
            if (valueType == null) throw new ArgumentNullException(nameof(valueType));
            // The default converter for the type decides whether the type can be dimmed at all.
            var conv = ConverterManager.getInstance().getDefaultConverterInstance(valueType);
            // A type without a default converter yields null instead of an exception, so callers
            // must check the result.
            if (conv != null) return new ConverterDimmer(conv);
            return null;
        }
    }
}
