using org.symefen.lumos.Kernel.PropertyValue.EffectVisalizationData;

namespace org.symefen.lumos.Kernel.PropertyValue
{
    /// <summary>
    /// Interface for a property value which display data in the effect visualisation.
    /// </summary>
    public interface ILastEffectVector
    {
        /// <summary>
        /// The last output value of an effect engine.
        /// </summary>
        EffectVector LastEffectVector { get; }
    }
}
