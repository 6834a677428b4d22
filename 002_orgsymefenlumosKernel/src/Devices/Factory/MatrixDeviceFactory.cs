/*
 * Creates matrix devices, new with a GUID string as ID or from a saved tree item whose name is the
 * matrix type. Any other type throws NotSupportedException, and a single fixed metadata entry is
 * advertised.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using LumosLIB.Kernel.Devices;
using org.symefen.lumos.Kernel.Exceptions;
using org.symefen.lumos.Kernel.Resource;

namespace org.symefen.lumos.Kernel.Devices.Factory
{
    internal sealed class MatrixDeviceFactory : AbstractDeviceFactory
    {
        public MatrixDeviceFactory() : base(MatrixDevice.MATRIX_DEVICE_TYPE_NAME) { }

        public override IDevice createNewInstance(DeviceMetadata m, IDevice parent)
        {
            // The type check is an exact, case-sensitive match against the registered name.
            if (DeviceTypeNames.Contains(m.Type))
            {
                var d = new MatrixDevice(System.Guid.NewGuid().ToString());
                d.Name = "new Matrix";
                return d;
            }
            throw new System.NotSupportedException("Unable to create a Device for Type: " + m.Type);
        }

        public override IDevice createSavedInstance(ManagedTreeItem item, LumosIOContext context, IDevice parent)
        {
            // The saved item's name identifies its device type and must match exactly.
            if (!item.Name.Equals(MatrixDevice.MATRIX_DEVICE_TYPE_NAME))
                throw new System.NotSupportedException("Unable to create a Device for Type: " + item.Name);

            var devID = item.getValue<string>("ID");

            // An empty or missing ID throws an ItemLoadException before any device exists.
            if (string.IsNullOrEmpty(devID)) throw ItemLoadException.UnableToLoad("ID", "MatrixDevice");

            IDevice d = new MatrixDevice(devID);
            d.loadFromManagedTree(item, context);

            return d;
        }

        public override ReadOnlyCollection<DeviceMetadata> AvailableDevices
        {
            get
            {
                // A fresh one-entry list is built on every read, with an empty file name.
                var list = new List<DeviceMetadata>();
                list.Add(new DeviceMetadata("Generic", "Matrix", "BrisaBex Projects e.V.", MatrixDevice.MATRIX_DEVICE_TYPE_NAME, ""));
                return list.AsReadOnly();
            }
        }
    }
}
