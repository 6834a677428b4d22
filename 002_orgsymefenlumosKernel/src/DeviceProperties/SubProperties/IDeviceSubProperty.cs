/*
 * Sub property of a device property that is itself a device property base, so sub properties can
 * nest; it exposes its parent and uses a SubPropertyContext as its filter context.
 */
using org.symefen.lumos.Kernel.DeviceProperties.Base;
using org.symefen.lumos.Kernel.PropertyValue;
using org.symefen.lumos.Kernel.PropertyType;
using org.symefen.lumos.Kernel.Naming;
using LumosLIB.Kernel;
using org.symefen.lumos.Kernel.PropertyValue.Attachable;
using org.symefen.lumos.Kernel.PropertyValue.Attachable.Adapter;

namespace org.symefen.lumos.Kernel.DeviceProperties.SubProperties {
    public interface IDeviceSubProperty : IDevicePropertyBase, IGUIDeviceSubProperty {

        IDevicePropertyBase ParentDeviceProperty { get; }

        SubPropertyContext FilterContext { get; }

    }
}
