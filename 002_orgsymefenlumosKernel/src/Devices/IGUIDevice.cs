using System.Collections.ObjectModel;
using org.symefen.lumos.Kernel.Devices.Beam;

namespace org.symefen.lumos.Kernel.Devices
{
    /// <summary>
    /// What the GUI sees of a device: its device type, mode and configuration entries.
    /// </summary>
    public interface IGUIDevice : IGUIDeviceOrGroup
    {
        string Type { get; }

        string Mode { get; }

        bool IsSubDevice { get; }

        ReadOnlyCollection<DeviceConfig> DeviceConfigs { get; }
    }
}
