using LumosLIB.Attributes;
using org.symefen.lumos.Kernel.Devices;
using org.symefen.lumos.Kernel.Project;
using org.symefen.lumos.Kernel.Resource;
using org.symefen.lumos.Kernel.PropertyValue.Attachable;
using org.symefen.lumos.Kernel.DeviceProperties.Base;
using org.symefen.lumos.Kernel.Naming;

namespace org.symefen.lumos.Kernel.PropertyValue.Effect {
    /// <summary>
    /// Found by assembly scanning, so an implementation must be a concrete type in a scanned
    /// assembly.
    /// </summary>
    [AssemblyScanInterface]
    public interface IPropertyValueEffect : IPropertyAttachable, ILumosSaveable, IGUIPropertyValueEffect {
        /// <summary>
        /// Creates a 'dataCount'*'cardinality'-matrix which represents the 
        /// production of data of the effect in a 'dataCount'-time-span.
        /// with <c>dataCount &gt; 0</c> and <c>cardinality &lt; 0</c> (cardinality is equal to
        /// IPropertyValueEffect.Cardinality).
        /// 
        /// At least: <c>PeriodicTime</c> is equal to <c>dataCount</c> * <c>pictureData[,].length</c> * <c>TimestampFactor</c>
        /// 
        /// Is used to set an effect for an arbitrary scene entry.
        /// </summary>
        /// <param name="dataCount">The amount of values the effect produces per channel</param>
        /// <returns></returns>
        double[,] GetPictureData(int dataCount);

        /// <summary>
        /// The flat form of the effect's output, as opposed to the dataCount by cardinality matrix
        /// from GetPictureData.
        /// </summary>
        double[] GetEffectVector();

        /// <summary>
        /// Returns the cardinality of this effect, meaning how many values one channel of the effect
        /// is defined to.
        /// </summary>
        int Cardinality { get; }
        /// <summary>
        /// The length of one full effect cycle; see the relation stated on GetPictureData.
        /// </summary>
        double PeriodicTime { get; }

        /// <summary>
        /// Returns count effects that share a base but step apart, one for each fanned device.
        /// </summary>
        IPropertyValueEffect[] getFannedChildrenBlock(int count);
        /// <summary>
        /// Drops the blocks built by getFannedChildrenBlock, so the next call builds them again.
        /// </summary>
        void clearFannedChildrenBlocks();
    }
}
