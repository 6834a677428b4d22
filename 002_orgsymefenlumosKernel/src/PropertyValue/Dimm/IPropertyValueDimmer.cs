namespace org.symefen.lumos.Kernel.PropertyValue.Dimm {
    /// <summary>
    /// Scales a property value by an intensity fraction.
    /// </summary>
    public interface IPropertyValueDimmer {

        /// <summary>
        /// Dimms the given input property value by the given fraction
        /// </summary>
        /// <param name="input"></param>
        /// <param name="intensity"></param>
        /// <returns></returns>
        IPropertyValue Dimm(IPropertyValue input, double intensity);
    }
}
