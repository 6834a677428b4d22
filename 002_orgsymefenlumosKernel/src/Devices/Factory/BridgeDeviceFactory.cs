/*
 * Creates color bridge devices, either new with a generated ID or from a saved tree item. It
 * handles only the color bridge type and throws NotSupportedException for any other, and it
 * advertises a single fixed metadata entry.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using org.symefen.lumos.Kernel.Exceptions;
using org.symefen.lumos.Kernel.Resource;
using LumosLIB.Kernel.Devices;

namespace org.symefen.lumos.Kernel.Devices.Factory
{
    internal sealed class BridgeDeviceFactory : AbstractDeviceFactory
    {
        public BridgeDeviceFactory() : base(ColorBridgeDevice.COLOR_BRIDGE_DEVICE_TYPE_NAME) { }

        public override IDevice createNewInstance(DeviceMetadata m, IDevice parent)
        {
            // An exact, case-sensitive comparison of the metadata type.
            if (m.Type == ColorBridgeDevice.COLOR_BRIDGE_DEVICE_TYPE_NAME)
            {
                // A new GUID string becomes the device ID; the parent argument is not passed on.
                var c = new ColorBridgeDevice(System.Guid.NewGuid().ToString());
                c.Name = "new Color Bridge";
                return c;
            }
            throw new System.NotSupportedException("Unable to create a Device for Type: " + m.Type);
        }

        public override IDevice createSavedInstance(ManagedTreeItem item, LumosIOContext context, IDevice parent)
        {
            // The saved item's name must equal the type name, which is how the item identifies
            // what it stores.
            if (!item.Name.Equals(ColorBridgeDevice.COLOR_BRIDGE_DEVICE_TYPE_NAME))
                throw new System.NotSupportedException("Unable to create a Device for Type: " + item.Name);

            var devID = item.getValue<string>("ID");

            // A missing or empty ID stops the load with an ItemLoadException before any device is
            // built.
            if (string.IsNullOrEmpty(devID)) throw ItemLoadException.UnableToLoad("ID", "ColorBridgeDevice");

            IDevice d = new ColorBridgeDevice(devID);
            d.loadFromManagedTree(item, context);

            return d;
        }

        public override ReadOnlyCollection<DeviceMetadata> AvailableDevices
        {
            get 
            {
                // A new list holding one fixed entry with an empty file name is built on every
                // read.
                var list = new List<DeviceMetadata>();
                list.Add(new DeviceMetadata("Generic", "Color Bridge", "BrisaBex Projects e.V.", ColorBridgeDevice.COLOR_BRIDGE_DEVICE_TYPE_NAME, ""));
                return list.AsReadOnly();
            }
        }
    }
}
