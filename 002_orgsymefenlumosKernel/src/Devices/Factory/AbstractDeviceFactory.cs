/*
 * Base class for device factories: it stores the device type names a factory supports and turns
 * the one-argument create calls into the parent-aware abstract versions with a null parent.
 * Subclasses supply instance creation, loading from a saved tree and the list of available
 * devices.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using LumosLIB.Kernel.Devices;
using LumosLIB.Kernel.Log;
using LumosLIB.Tools;
using org.symefen.lumos.Kernel.Resource;
using org.symefen.lumos.Kernel.Run;

namespace org.symefen.lumos.Kernel.Devices.Factory
{
    /// <summary>
    /// Basisclass for all device factory 
    /// </summary>
    public abstract class AbstractDeviceFactory : IDeviceFactory
    {
        private static readonly ILumosLog log = LumosLogger.getInstance(typeof(AbstractDeviceFactory));

        private readonly List<string> deviceTypeNames = new List<string>();

        protected AbstractDeviceFactory(params string[] deviceTypeNames)
        {
            // A null params array leaves the list empty instead of failing.
            this.deviceTypeNames.AddRange(deviceTypeNames.NullToEmpty());
        }

        /// <summary>
        /// gets the device types supported by this device factory
        /// </summary>
        public ReadOnlyCollection<string> DeviceTypeNames
        {
            // A read-only view of the stored list, not a copy.
            get { return deviceTypeNames.AsReadOnly(); }
        }

        public virtual IDevice createNewInstance(DeviceMetadata m)
        {
            // New devices created through this overload have no parent.
            return createNewInstance(m, null);
        }

        public virtual IDevice createSavedInstance(ManagedTreeItem item, LumosIOContext context)
        {
            return createSavedInstance(item, context, null);
        }

        public abstract IDevice createNewInstance(DeviceMetadata m, IDevice parent);
        public abstract IDevice createSavedInstance(ManagedTreeItem item, LumosIOContext context, IDevice parent);

        /// <summary>
        /// Files that can't be loaded correctly
        /// </summary>
        public virtual ReadOnlyCollection<string> ErrorDevices
        {
            // The base returns null rather than an empty list, so callers must handle null for
            // factories that do not override it.
            get { return null; }
        }
        public abstract ReadOnlyCollection<DeviceMetadata> AvailableDevices { get; }
    }
}
