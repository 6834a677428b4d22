using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using org.symefen.lumos.Kernel.DeviceProperties;
using org.symefen.lumos.Kernel.Devices;

namespace LumosLIB.GUI.Windows.Programmer
{
    /// <summary>
    /// One row of a programmer or cue state for the GUI: the value (or fade, delay) of a property
    /// of a device group, with the states of the group's devices. Kept in the kernel (in the
    /// GUI's namespace) because it holds kernel device states.
    /// </summary>
    [Serializable]
    public class GroupState : DeviceOrGroupState
    {
        private readonly List<DeviceState> deviceStates = new List<DeviceState>();

        public GroupState(string groupID, string groupName, string propertyID, string propertyName, EPropertyType propertyType,
            string entryID, object value, bool temporary, bool savedTag)
            : base(groupID, groupName, propertyID, propertyName, propertyType, entryID, value, savedTag)
        {
            Temporary = temporary;
        }

        /// <summary>
        /// True for a selection made on the fly rather than a stored device group.
        /// </summary>
        public bool Temporary { get; private set; }

        public ReadOnlyCollection<DeviceState> DeviceStates
        {
            get { return deviceStates.AsReadOnly(); }
        }

        public void addDeviceState(DeviceState state)
        {
            if (!deviceStates.Contains(state))
                deviceStates.Add(state);
        }
    }
}
