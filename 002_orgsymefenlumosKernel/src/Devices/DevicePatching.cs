/*
 * Keeps an ordered list of driven device IDs without nulls or duplicates, guarded by a lock on the
 * list itself. Reads return copies, so callers can enumerate while other threads change the
 * patching. FilteredPatches is the same as AllPatches.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace org.symefen.lumos.Kernel.Devices
{
    /// <summary>
    /// A patching whose patches are just the IDs of the driven devices, each once.
    /// </summary>
    [Serializable]
    public class DevicePatching : IDevicePatching<string>
    {
        private readonly List<string> _deviceIDs = new List<string>();

        public IEnumerable<string> AllPatches
        {
            get { lock (_deviceIDs) return _deviceIDs.ToList(); }
        }

        public IEnumerable<string> FilteredPatches => AllPatches;

        public void ClearPatches()
        {
            lock (_deviceIDs) _deviceIDs.Clear();
        }

        public void AddPatches(IEnumerable<string> patches)
        {
            // Contains keeps IDs unique: adding "a", "a", null, "b" to an empty list leaves "a",
            // "b".
            lock (_deviceIDs)
                foreach (string id in patches)
                    if (id != null && !_deviceIDs.Contains(id)) _deviceIDs.Add(id);
        }

        public bool RemovePatch(string deviceID)
        {
            lock (_deviceIDs) return _deviceIDs.Remove(deviceID);
        }

        public void RemovePatches(IEnumerable<string> deviceIDs)
        {
            // The set is built before taking the lock, so the caller's sequence isn't enumerated
            // while the list is locked.
            HashSet<string> ids = new HashSet<string>(deviceIDs);
            lock (_deviceIDs) _deviceIDs.RemoveAll(ids.Contains);
        }

        public override string ToString()
        {
            return string.Join(", ", AllPatches);
        }
    }
}
