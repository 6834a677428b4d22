/*
 * Device property that also reports its effect type as a string.
 */
using org.symefen.lumos.Kernel.DeviceProperties.Base;
using org.symefen.lumos.Kernel.Exceptions;

namespace org.symefen.lumos.Kernel.DeviceProperties {
    public interface IEffectProperty : IDeviceProperty {
        string EffectType { get; }
    }
}
