/*
 * Picks a fader by exact type match: three types have their own faders, any other type is served
 * by the type's default converter wrapped in a GenericConverterFader, and null is returned when
 * none exists, so callers must handle null. Subclasses of the three types do not match the
 * equality checks.
 */
using System;
using org.symefen.lumos.Kernel.PropertyType;
using org.symefen.lumos.Kernel.PropertyType.Converter;

namespace org.symefen.lumos.Kernel.PropertyValue.Fade
{
    public static class FaderFactory
    {
        public static IPropertyValueFader CreateFader(Type valueType)
        {
            if (valueType == null)
                throw new ArgumentNullException("valueType");

            if (valueType == typeof(LumosColor))
                return new LumosColorFader();

            if (valueType == typeof(Matrix))
                return new MatrixFader();

            if (valueType == typeof(Radix))
                return new RadixFader();

            var converter = ConverterManager.getInstance().getDefaultConverterInstance(valueType);

            if (converter != null)
                return new GenericConverterFader(converter);

            //No fader supported for value type!
            return null;
        }
    }
}
