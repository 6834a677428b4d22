using System.Collections.ObjectModel;
using org.symefen.lumos.Kernel.DeviceProperties.SubProperties;
using org.symefen.lumos.Kernel.Devices;

namespace org.symefen.lumos.Kernel.DeviceProperties
{
    /// <summary>
    /// What the GUI sees of a device property or sub property: identity, names, kind, owners and
    /// the sub properties.
    /// </summary>
    public interface IGUIDevicePropertyBase
    {
        string ID { get; }

        string Name { get; }

        string DisplayName { get; }

        EPropertyType PropertyType { get; }

        IGUIDeviceBeam ParentGUIBeam { get; }

        IGUIDevice ParentGUIDevice { get; }

        ReadOnlyCollection<IGUIDeviceSubProperty> GUISubProperties { get; }

        /// <summary>
        /// This property or one of its (nested) sub properties with the given ID, or null.
        /// </summary>
        IGUIDevicePropertyBase FindDeviceProperty(string id);
    }
}
