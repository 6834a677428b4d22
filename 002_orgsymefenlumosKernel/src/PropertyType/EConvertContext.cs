namespace org.symefen.lumos.Kernel.PropertyType
{
    /// <summary>
    /// Tells ConvertToValue where a value came from, so OSC input can be interpreted differently.
    /// </summary>
    public enum EConvertContext
    {
        /// <summary>
        /// Do not use convertion context.
        /// </summary>
        NONE,

        /// <summary>
        /// Convert value from osc.
        /// </summary>
        OSC_INTERFACE
    }
}
