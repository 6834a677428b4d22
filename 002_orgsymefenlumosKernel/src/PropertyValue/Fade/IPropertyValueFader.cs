namespace org.symefen.lumos.Kernel.PropertyValue.Fade {
    /// <summary>
    /// Interpolates property values linearly for fades.
    /// </summary>
    public interface IPropertyValueFader {
        /// <summary>
        /// Fades a property value linearily between two percent values
        /// </summary>
        /// <param name="start">The fade area start value</param>
        /// <param name="end">The fade area end value</param>
        /// <param name="startPercent">The fade area start percent</param>
        /// <param name="endPercent">The fade area end percent</param>
        /// <returns></returns>
        IPropertyValue fade(IPropertyValue start, IPropertyValue end, double startPercent, double endPercent);

        /// <summary>
        /// Fades a value of same type (typically value types) linearily between two
        /// fade percents.
        /// </summary>
        /// <param name="start">The start value start matches start percents</param>
        /// <param name="end">The end value start matches end percents</param>
        /// <param name="percent">The fading percent</param>
        /// <returns></returns>
        object fade(object start, object end, double percent);
    }
}
