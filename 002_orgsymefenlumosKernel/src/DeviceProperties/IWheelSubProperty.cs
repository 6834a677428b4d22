/*
 * Device sub property that carries the index of the wheel it belongs to.
 */
using org.symefen.lumos.Kernel.DeviceProperties.Base;
using org.symefen.lumos.Kernel.DeviceProperties.SubProperties;

namespace org.symefen.lumos.Kernel.DeviceProperties {
    public interface IWheelSubProperty : IDeviceSubProperty {
        int WheelIndex { get; }
    }
}
