using System;
using System.Collections.Generic;
using System.Linq;
using org.symefen.lumos.Kernel.Devices;

// Kernel-side, in the namespace the command factory imports: the descriptors are built from the
// kernel's device groups, which the shared library can't name.
namespace LumosLIB.Kernel.Devices.Descriptor {
    /// <summary>
    /// A serializable snapshot of one device of a group, for the GUI.
    /// </summary>
    [Serializable]
    public class DeviceDescriptor {
        public string ID { get; set; }
        public string Name { get; set; }
        public uint Number { get; set; }
        public string Vendor { get; set; }
        public string Model { get; set; }
        /// <summary>The id of the group the device was found in (the described group or one of its subgroups).</summary>
        public string GroupID { get; set; }
        /// <summary>The position of the device in the order of its list (0 based).</summary>
        public int Index { get; set; }
        /// <summary>
        /// The position of the device within its list scaled to 0..1 (first = 0, last = 1, a single device = 0),
        /// as used for fanning values over a group.
        /// </summary>
        public double RelativePosition { get; set; }
        public string[] PropertyIDs { get; set; }

        public override string ToString() {
            return string.Format("{0} ({1}) #{2}", Name, ID, Number);
        }
    }

    /// <summary>
    /// A serializable snapshot of a device group, for the GUI: its identity, its devices in order and,
    /// for a relative description, its subgroups.
    /// </summary>
    [Serializable]
    public class DeviceGroupDescriptor {
        public string ID { get; set; }
        public string Name { get; set; }
        public uint Number { get; set; }
        /// <summary>
        /// True: <see cref="Devices"/> holds only the group's own devices and <see cref="Groups"/>
        /// describes each subgroup the same way (the structure relative to this group).
        /// False: <see cref="Devices"/> holds every device of the group and its subgroups, flat, and
        /// <see cref="Groups"/> is empty.
        /// </summary>
        public bool Relative { get; set; }
        public DeviceDescriptor[] Devices { get; set; }
        public DeviceGroupDescriptor[] Groups { get; set; }

        /// <summary>Every device described here, the subgroups' included.</summary>
        public IEnumerable<DeviceDescriptor> AllDevices {
            get {
                return (Devices ?? new DeviceDescriptor[0])
                    .Concat((Groups ?? new DeviceGroupDescriptor[0]).SelectMany(g => g.AllDevices));
            }
        }

        public override string ToString() {
            return string.Format("{0} ({1}) #{2}: {3} devices, {4} groups", Name, ID, Number,
                Devices == null ? 0 : Devices.Length, Groups == null ? 0 : Groups.Length);
        }
    }

    public static class DescriptorTools {
        /// <summary>
        /// Describes the group. With <paramref name="relative"/> the description keeps the group's
        /// structure (own devices, then each subgroup nested), otherwise it lists all devices flat.
        /// </summary>
        public static DeviceGroupDescriptor FromGroup(IDeviceGroup group, bool relative) {
            if (group == null)
                throw new ArgumentNullException("group");
            return FromGroup(group, relative, new HashSet<IDeviceGroup>());
        }

        private static DeviceGroupDescriptor FromGroup(IDeviceGroup group, bool relative, HashSet<IDeviceGroup> visited) {
            visited.Add(group);
            DeviceGroupDescriptor descriptor = new DeviceGroupDescriptor {
                ID = group.ID,
                Name = group.Name,
                Number = group.Number,
                Relative = relative
            };

            if (relative) {
                descriptor.Devices = Describe(group.DevicesWithoutSubgroups.Select(d => new KeyValuePair<IDevice, string>(d, group.ID)));
                descriptor.Groups = group.Groups
                    .Where(g => g != null && !visited.Contains(g))
                    .Select(g => FromGroup(g, true, visited))
                    .ToArray();
            } else {
                // DevicesUnion pairs each device with the (sub)group it was found in.
                descriptor.Devices = Describe(group.DevicesUnion
                    .Where(p => p.Left != null)
                    .Select(p => new KeyValuePair<IDevice, string>(p.Left, p.Right == null ? group.ID : p.Right.ID)));
                descriptor.Groups = new DeviceGroupDescriptor[0];
            }
            return descriptor;
        }

        private static DeviceDescriptor[] Describe(IEnumerable<KeyValuePair<IDevice, string>> devices) {
            KeyValuePair<IDevice, string>[] list = devices.Where(p => p.Key != null && !p.Key.IsDisposed).ToArray();
            DeviceDescriptor[] result = new DeviceDescriptor[list.Length];
            for (int i = 0; i < list.Length; i++) {
                IDevice device = list[i].Key;
                result[i] = new DeviceDescriptor {
                    ID = device.ID,
                    Name = device.Name,
                    Number = device.Number,
                    Vendor = device.Vendor,
                    Model = device.Model,
                    GroupID = list[i].Value,
                    Index = i,
                    RelativePosition = list.Length > 1 ? (double)i / (list.Length - 1) : 0d,
                    PropertyIDs = device.Properties == null
                        ? new string[0]
                        : device.Properties.Where(p => p != null).Select(p => p.ID).ToArray()
                };
            }
            return result;
        }
    }
}
