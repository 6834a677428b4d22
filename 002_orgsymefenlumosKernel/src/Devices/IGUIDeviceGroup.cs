using System.Collections.ObjectModel;
using org.symefen.lumos.Kernel.Naming;

namespace org.symefen.lumos.Kernel.Devices
{
    /// <summary>
    /// What the GUI sees of a device group: temporary (selection) groups and whether the group
    /// master scales the group's intensity.
    /// </summary>
    public interface IGUIDeviceGroup : IGUIDeviceOrGroup, ILookupable
    {
        bool Temporary { get; }

        bool GroupMaster { get; }

        ReadOnlyCollection<IGUIDevice> GUIDevicesWithoutSubgroups { get; }
    }
}
