/*
 * Creates desk lamp devices, linking each new device to a physical desk lamp ID that no existing
 * device in the DeviceManager already uses. Saved devices are rebuilt from their tree item, and a
 * single fixed metadata entry is advertised.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using org.symefen.lumos.Kernel.Project;
using DeskLamp;
using org.symefen.lumos.Kernel.Exceptions;
using org.symefen.lumos.Kernel.Resource;
using LumosLIB.Tools;
using LumosLIB.Kernel.Devices;
using LumosLIB.Kernel.Log;

namespace org.symefen.lumos.Kernel.Devices.Factory
{
    internal sealed class DesklampDeviceFactory : AbstractDeviceFactory
    {
        public DesklampDeviceFactory()
            : base(DeskLampDevice.DESKLAMP_DEVICE_TYPE_NAME)
        {
        }

        public override IDevice createNewInstance(DeviceMetadata m, IDevice parent)
        {
            // Also throws NotSupportedException for a type this factory does not list.
            if (DeviceTypeNames.Contains(m.Type))
            {
                var d = new DeskLampDevice(System.Guid.NewGuid().ToString());
                d.Name = "new DeskLamp";
                //Abfrage von erster verfügbarer DeskLamp ID
                var devDesklampID = DeviceManager.getInstance().Devices.OfType<DeskLampDevice>().Select(c => c.DesklampID).ToHashSet();
                // The first ID reported by GetAvailableDeskLamps that is not yet assigned to a
                // DeskLampDevice is chosen; IDs already in use are excluded by set difference.
                var deskLampId =
                    DeskLampInstance.GetAvailableDeskLamps().Except(devDesklampID).FirstOrDefault();
                // The chosen ID is written through the device's desk lamp ID parameter.
                if (!string.IsNullOrEmpty(deskLampId))
                {
                    d.setParameter(d.WithName<DeviceParameter>(DeskLampDevice.DESKLAMP_ID_PARAMETER, false), deskLampId);
                    return d;
                }
                // When every detected lamp is already assigned, or none is found, null is returned
                // instead of a device, so callers must handle null.
                return null;
            }
            throw new System.NotSupportedException("Unable to create a Device for Type: " + m.Type);
        }

        public override IDevice createSavedInstance(ManagedTreeItem item, LumosIOContext context, IDevice parent)
        {
            // The item name must equal the type name, and an empty ID throws an ItemLoadException
            // before the device is built.
            if (!item.Name.Equals(DeskLampDevice.DESKLAMP_DEVICE_TYPE_NAME))
                throw new System.NotSupportedException("Unable to create a Device for Type: " + item.Name);

            var devID = item.getValue<string>("ID");

            if (string.IsNullOrEmpty(devID))
                throw ItemLoadException.UnableToLoad("ID", "DeskLampDevice");

            IDevice d = new DeskLampDevice(devID);
            d.loadFromManagedTree(item, context);

            return d;
        }

        public override ReadOnlyCollection<DeviceMetadata> AvailableDevices
        {
            get 
            {
                // A new list with one fixed entry is built on every read.
                var list = new List<DeviceMetadata>();
                list.Add(new DeviceMetadata("BrisaBex Projects e.V.", "DeskLamp", "BrisaBex Projects e.V.", DeskLampDevice.DESKLAMP_DEVICE_TYPE_NAME, ""));
                return list.AsReadOnly();
            }
        }
    }
}
