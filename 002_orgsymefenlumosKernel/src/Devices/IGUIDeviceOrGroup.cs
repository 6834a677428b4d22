using System.Collections.ObjectModel;
using org.symefen.lumos.Kernel.DeviceProperties;

namespace org.symefen.lumos.Kernel.Devices
{
    /// <summary>
    /// What the GUI sees of a device or a device group.
    /// </summary>
    public interface IGUIDeviceOrGroup
    {
        string ID { get; }

        string Name { get; set; }

        ReadOnlyCollection<IGUIDeviceProperty> GUIProperties { get; }

        ReadOnlyCollection<ProcedureMetadata> Procedures { get; }
    }
}
