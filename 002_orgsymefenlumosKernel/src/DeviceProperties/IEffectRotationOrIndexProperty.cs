/*
 * Device property that reports the effect type of its parent.
 */
using org.symefen.lumos.Kernel.DeviceProperties.Base;

namespace org.symefen.lumos.Kernel.DeviceProperties {
    public interface IEffectRotationOrIndexProperty: IDeviceProperty {
        string ParentEffectType { get; }
    }
}
