using org.symefen.lumos.Kernel.HAL.Handler;
using org.symefen.lumos.Kernel.PropertyType;
using org.symefen.lumos.Kernel.PropertyValue;

namespace org.symefen.lumos.Kernel.DeviceProperties
{
    /// <summary>
    /// What the GUI sees of a top-level device property: its type (merged over the beams or
    /// devices it stands for), current value and output, and where the HAL put it.
    /// </summary>
    public interface IGUIDeviceProperty : IGUIDevicePropertyBase
    {
        IGUIPropertyType MergedGUIPropertyType { get; }

        IGUIPropertyValue CurrentGUIValue { get; }

        /// <summary>
        /// The value the HAL actually put out.
        /// </summary>
        object CurrentOutputValue { get; }

        HALDevicePropertyMetadata HALMetadata { get; }
    }
}
