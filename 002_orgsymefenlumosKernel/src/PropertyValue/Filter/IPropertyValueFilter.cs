using System.Linq;
using org.symefen.lumos.Kernel.Project;
using org.symefen.lumos.Kernel.DeviceProperties.Base;
using org.symefen.lumos.Kernel.Naming;
using LumosLIB.Attributes;
using LumosLIB.Kernel;
using org.symefen.lumos.Kernel.Resource;
using org.symefen.lumos.Kernel.PropertyValue.Attachable;

namespace org.symefen.lumos.Kernel.PropertyValue.Filter {
    /// <summary>
    /// Found by assembly scanning; canFilter should return true before doFilter is used with a
    /// given bag and property.
    /// </summary>
    [AssemblyScanInterface]
    public interface IPropertyValueFilter:
        IPropertyAttachable, ILumosSaveable, IGUIPropertyValueFilter {
        /// <summary>
        /// Checks if the given parameter bag defines all neccessary parameters to set up 
        /// this filter and that the given device property supports this filter
        /// </summary>
        /// <param name="bag">The bag to check</param>
        /// <param name="prop">The target property to check for</param>
        /// <returns>True if the filter can be used, false otherwise</returns>
        bool canFilter(AttachableParameterBag bag, IDevicePropertyBase prop);

        /// <summary>
        /// Feltert den Eingangswert im Ausgangswert
        /// </summary>
        /// <param name="input">The property values that have to be filtered/projected</param>
        /// <returns>The property value calculated from the input and any parameters given.</returns>
        IPropertyValue doFilter(IPropertyValue input);

        /// <summary>
        /// Drops the cached blocks from getFannedChildrenBlock, so they are built again with the
        /// current parameters.
        /// </summary>
        void clearFannedChildrenBlocks();

        /// <summary>
        /// Returns a block a block of filters of length n.
        /// Use this to retrieve a list of filters with the same DMX base values, but different stepping values
        /// </summary>
        /// <param name="count">The nubmer of filters to under the current filter (includingitself)</param>
        /// <returns></returns>
        IPropertyValueFilter[] getFannedChildrenBlock(int count);

        /// <summary>
        /// Tells whether this filter may be combined with another of its kind.
        /// </summary>
        bool Mergeable { get; }
        /// <summary>
        /// When false, getPictureData is expected to give the same image at every time value.
        /// </summary>
        bool SupportsAnimation { get; }

        /// <summary>
        /// Draws an iconSize preview of the filter at timeInMs; the caller owns the returned Bitmap
        /// and disposes it.
        /// </summary>
        System.Drawing.Bitmap getPictureData(int iconSize, long timeInMs);
    }
}
