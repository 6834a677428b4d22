using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using org.symefen.lumos.Kernel.Scene.Entry;

namespace LumosLIB.GUI.Windows.Programmer
{
    /// <summary>
    /// The part of a session's programmer the GUI picked: the device groups, devices and
    /// properties (group or device property IDs) to take, each null for all, and the cues or
    /// presets the values go to. Kept in the kernel (in the GUI's namespace) because it holds
    /// kernel value sources.
    /// </summary>
    [Serializable]
    public class ProgrammerFilterPredicate
    {
        private readonly HashSet<string> groupIDs;
        private readonly HashSet<string> deviceIDs;
        private readonly HashSet<string> propertyIDs;
        private readonly List<PropertyValueSource> destinationSources;

        public ProgrammerFilterPredicate(string sessionName, IEnumerable<string> groupIDs, IEnumerable<string> deviceIDs,
            IEnumerable<string> propertyIDs, IEnumerable<PropertyValueSource> destinationSources = null)
        {
            SessionName = sessionName;
            this.groupIDs = groupIDs == null ? null : new HashSet<string>(groupIDs);
            this.deviceIDs = deviceIDs == null ? null : new HashSet<string>(deviceIDs);
            this.propertyIDs = propertyIDs == null ? null : new HashSet<string>(propertyIDs);
            this.destinationSources = destinationSources == null ? new List<PropertyValueSource>() : destinationSources.ToList();
        }

        /// <summary>
        /// The session whose programmer is filtered; new device groups are selected for it.
        /// </summary>
        public string SessionName { get; private set; }

        public ReadOnlyCollection<PropertyValueSource> DestinationSources
        {
            get { return destinationSources.AsReadOnly(); }
        }

        public bool IsGroupIncluded(string groupID)
        {
            return groupIDs == null || groupIDs.Contains(groupID);
        }

        public bool IsDeviceIncluded(string deviceID)
        {
            return deviceIDs == null || deviceIDs.Contains(deviceID);
        }

        public bool IsPropertyIncluded(string propertyID)
        {
            return propertyIDs == null || propertyIDs.Contains(propertyID);
        }

        /// <summary>
        /// One predicate per destination (same type and ID), holding only that destination and
        /// only the groups, devices and properties its sources name. Without destinations this
        /// predicate is the only result.
        /// </summary>
        public IEnumerable<ProgrammerFilterPredicate> SplitByDestinationSources()
        {
            if (destinationSources.Count == 0)
            {
                yield return this;
                yield break;
            }
            foreach (var destination in destinationSources.GroupBy(c => new { c.Type, c.ID }))
            {
                var sources = destination.ToList();
                yield return new ProgrammerFilterPredicate(SessionName,
                    restrict(groupIDs, sources.Select(c => c.GroupID)),
                    restrict(deviceIDs, sources.Select(c => c.DeviceID)),
                    restrict(propertyIDs, sources.Select(c => c.PropertyID).Concat(sources.Select(c => c.DevicePropertyID))),
                    sources);
            }
        }

        /// <summary>
        /// The IDs the sources name, as far as the filter includes them; the filter itself when
        /// the sources name none.
        /// </summary>
        private static IEnumerable<string> restrict(HashSet<string> filter, IEnumerable<string> named)
        {
            var ids = named.Where(c => c != null).ToList();
            if (ids.Count == 0) return filter;
            return filter == null ? ids : ids.Where(filter.Contains);
        }
    }
}
