/*
 * Strategy that formats a property's name and display name from its context, and decides whether a
 * sub property under a parent is hidden.
 */
using org.symefen.lumos.Kernel.DeviceProperties.Base;
using org.symefen.lumos.Kernel.DeviceProperties.SubProperties;

namespace org.symefen.lumos.Kernel.DeviceProperties {
    public interface IGroupPropertyBehavior {

        string FormatName(IDevicePropertyBase context);

        string FormatDisplayName(IDevicePropertyBase context);

        bool IsHidden(IDevicePropertyBase parent, IDeviceSubProperty context);

    }
}
