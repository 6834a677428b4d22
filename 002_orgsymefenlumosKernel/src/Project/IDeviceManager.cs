using System;
using System.Collections.Generic;
using LumosLIB.Kernel.Devices;
using org.symefen.lumos.Kernel.Devices;
using org.symefen.lumos.Kernel.Devices.Factory;
using org.symefen.lumos.Kernel.DeviceProperties;
using org.symefen.lumos.Kernel.DeviceProperties.SubProperties;
using org.symefen.lumos.Kernel.Resource;
using org.symefen.lumos.Kernel.Run;
using org.symefen.lumos.Kernel.Messaging;

namespace org.symefen.lumos.Kernel.Project
{
    /// <summary>
    /// Creator and manager for the device tree.
    /// </summary>
    public interface IDeviceManager : IGUIDeviceManager, ILumosProjectManager
    {
        /// <summary>
        /// Dispatched when a device has been added.
        /// </summary>
        event EventHandler<DeviceEventArgs> DeviceAdded;

        /// <summary>
        /// Dispatched when a device has been removed.
        /// </summary>
        event EventHandler<DeviceEventArgs> DeviceRemoved;

        /// <summary>
        /// Dispatched when a device group has changed.
        /// </summary>
        event LumosMessageEvent DeviceGroupChanged;

        /// <summary>
        /// Dispatched when the selected device group of a session has changed.
        /// </summary>
        event LumosMessageEvent SelectedDeviceGroupChanged;

        /// <summary>
        /// Checks whether a device number is unique.
        /// </summary>
        bool IsDeviceNumberUnique(uint number, params string[] excludedDevices);

        /// <summary>
        /// Checks whether a device group number is unique.
        /// </summary>
        bool IsGroupNumberUnique(uint number, params string[] excludedGroups);

        /// <summary>
        /// All root devices.
        /// </summary>
        IEnumerable<IDevice> Devices { get; }

        /// <summary>
        /// All root device groups.
        /// </summary>
        IEnumerable<IDeviceGroup> DeviceGroups { get; }

        /// <summary>
        /// Get the selected device/device group for a session.
        /// </summary>
        IDeviceGroup getSelectedDeviceGroup(string sessionName);

        /// <summary>
        /// Get a device or any sub-device with a specified device ID.
        /// </summary>
        IDevice GetDeviceByID(string deviceID);

        /// <summary>
        /// Get a device of any sub-device with a specified device ID and default data.
        /// </summary>
        IDevice GetDeviceByID(string deviceID, LumosIOContext context);

        /// <summary>
        /// Get a device group with a specified id.
        /// </summary>
        IDeviceGroup GetDeviceGroupByID(string deviceGroupID);

        /// <summary>
        /// Get a device group with a specified id using default data.
        /// </summary>
        IDeviceGroup GetDeviceGroupByID(string deviceGroupID, LumosIOContext context);

        /// <summary>
        /// Get a device property from a device or sub-device with specified device ID.
        /// </summary>
        IDeviceProperty GetDevicePropertyFromDevice(string deviceID, string devicePropertyID);

        /// <summary>
        /// Get a device property from a device or sub-device with specified device ID using default data.
        /// </summary>
        IDeviceProperty GetDevicePropertyFromDevice(string deviceID, string devicePropertyID, LumosIOContext context);

        /// <summary>
        /// Get a sub-property from a device/sub-device.
        /// </summary>
        IDeviceSubProperty GetDeviceSubPropertyFromDevice(string deviceID, string deviceSubPropertyID);

        /// <summary>
        /// Get a sub-property from a device/sub-device using default data.
        /// </summary>
        IDeviceSubProperty GetDeviceSubPropertyFromDevice(string deviceID, string deviceSubPropertyID, LumosIOContext context);

        /// <summary>
        /// Get a device property from a device group with specified device group ID and device property ID.
        /// </summary>
        IDeviceProperty GetDevicePropertyFromGroup(string deviceGroupID, string devicePropertyID);

        /// <summary>
        /// Get a device property from a device group with specified device group using default data.
        /// </summary>
        IDeviceProperty GetDevicePropertyFromGroup(string deviceGroupID, string devicePropertyID, LumosIOContext context);

        /// <summary>
        /// Get a sub-property from a device group.
        /// </summary>
        IDeviceSubProperty GetDeviceSubPropertyFromGroup(string deviceGroupID, string deviceSubPropertyID);

        /// <summary>
        /// Get a sub-property from a device group using default data.
        /// </summary>
        IDeviceSubProperty GetDeviceSubPropertyFromGroup(string deviceGroupID, string deviceSubPropertyID, LumosIOContext context);

        /// <summary>
        /// Load the selected device group for a session from a managed tree node.
        /// </summary>
        IDeviceGroup loadSelectedDeviceGroupFromManagedTree(ManagedTreeItem item, LumosIOContext context);

        /// <summary>
        /// Create a new selected device group.
        /// </summary>
        IDeviceGroup createSelectedDeviceGroup(string[] deviceOrGroupIDs, string sessionName);

        /// <summary>
        /// Create a new selected device group.
        /// </summary>
        IDeviceGroup createSelectedDeviceGroup(string[] deviceOrGroupIDs, string sessionName, bool setFirst);

        /// <summary>
        /// Remove a device from this device manager.
        /// </summary>
        bool removeDevice(IDevice device);

        /// <summary>
        /// Create a new sub-device of a device and use its intialisation method.
        /// </summary>
        /// <param name="meta">The metadata</param>
        IDevice createNewDevice(DeviceMetadata meta);

        /// <summary>
        /// Create a new sub-device of a device and use its intialisation method. Or add the device to the root layer.
        /// </summary>
        /// <param name="meta">The metadata</param>
        /// <param name="parentDevice">The parent device. If this param is null, the device will be added to the root layer.</param>
        IDevice createNewDevice(DeviceMetadata meta, IDevice parentDevice);

        /// <summary>
        /// Create a new device and fill in saved data.
        /// </summary>
        IDevice createSavedInstance(ManagedTreeItem item, LumosIOContext context, IDevice parent);

        /// <summary>
        /// Add a subDevice to a device
        /// </summary>
        void AddSubDeviceToDevice(IDevice subDevice, IDevice toDevice);

        /// <summary>
        /// Replace a device with a device of another type.
        /// </summary>
        bool ReplaceDevice(IDevice device, IDevice replacement);

        /// <summary>
        /// Remove a device group from this device manager.
        /// </summary>
        bool removeDeviceGroup(IDeviceGroup group);

        /// <summary>
        /// Create a new device group.
        /// </summary>
        IDeviceGroup createNewDeviceGroup();

        /// <summary>
        /// Get all used device numbers.
        /// </summary>
        HashSet<uint> UsedDeviceNumbers(params string[] excludedDevices);

        /// <summary>
        /// Get the device by device number.
        /// </summary>
        IDevice GetDeviceByDeviceNumber(uint number);

        /// <summary>
        /// Get all used group numbers.
        /// </summary>
        HashSet<uint> UsedGroupNumbers(params string[] excludedGroups);

        /// <summary>
        /// Get the device group by group number.
        /// </summary>
        IDeviceGroup GetDeviceGroupByGroupNumber(uint number);

        /// <summary>
        /// Register a device factory.
        /// </summary>
        void registerDeviceFactory(IDeviceFactory factory);

        /// <summary>
        /// Register a custom device group type.
        /// </summary>
        void registerDeviceGroupType(System.Type t, string name);
    }
}
