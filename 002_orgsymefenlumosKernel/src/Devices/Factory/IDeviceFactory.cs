/*
 * Declares a device factory that builds devices either new from DeviceMetadata or from a saved
 * ManagedTreeItem with a LumosIOContext, each with an overload taking a parent device, and lists
 * available metadata and error device names.
 */
using LumosLIB.Kernel.Devices;
using org.symefen.lumos.Kernel.Resource;
using System.Collections.ObjectModel;

namespace org.symefen.lumos.Kernel.Devices.Factory
{
   public interface IDeviceFactory
   {
      ReadOnlyCollection<string> DeviceTypeNames { get; }
      IDevice createNewInstance(DeviceMetadata m);
      IDevice createNewInstance(DeviceMetadata m, IDevice parent);
      IDevice createSavedInstance(ManagedTreeItem item, LumosIOContext context);
      IDevice createSavedInstance(ManagedTreeItem item, LumosIOContext context, IDevice parent);
      ReadOnlyCollection<DeviceMetadata> AvailableDevices { get; }
      ReadOnlyCollection<string> ErrorDevices { get; }
   }
}
