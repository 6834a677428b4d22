using System;

namespace org.symefen.lumos.Kernel.PropertyValue.Dimm {

    /// <summary>
    /// Dimms a PropertyValue by multiplying every value in the Converter-Result
    /// </summary>
    public class ConverterDimmer : IPropertyValueDimmer {
        private readonly PropertyType.Converter.IPropertyTypeConverter _converter;

        /// <summary>
        /// Set the Converter of the Dimmer
        /// </summary>
        /// <param name="conv"></param>
        /// <exception cref="ArgumentNullException">conv is null</exception>
        public ConverterDimmer(PropertyType.Converter.IPropertyTypeConverter conv) {
            if (conv == null) throw new ArgumentNullException(nameof(conv));
            _converter = conv;
        }
        /// <see cref="IPropertyValueDimmer.Dimm(IPropertyValue,double)"/>
        public IPropertyValue Dimm(IPropertyValue input, double intensity) {
            // Only the clone is changed, so the input value keeps its original numbers; the fade
            // percent is copied over explicitly after the flat clone.
            var output = input.flatClone();
            output.FadePercent = input.FadePercent;
            //Convert into doubles
            var converted = _converter.convertToDoubleVector(output.Value);
            //Dimm values
            for (var i = 0; i < converted.Value.Length; i++) {
                // Each component is scaled in place, so an intensity of 0.5 turns a vector of 200
                // and 100 into 100 and 50.
                converted.Value[i] *= intensity;
            }
            //Convert back
            output.Value = _converter.convertFromDoubleVector(converted);
            return output;
        }
    }
}
