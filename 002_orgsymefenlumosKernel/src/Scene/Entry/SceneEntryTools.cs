/*
 * Static helpers for scene and preset entries: moving an entry to another device group, building
 * GUI group and device states from a list of entries, converting between plain and preset entries,
 * and narrowing a group by a programmer filter. The MapSceneEntry overloads all end in the
 * IDeviceGroup overload, which rebinds the entry and reports the device property IDs that were
 * added or removed. GenerateStates picks value or fade/delay state building; both walk the entries
 * from last to first and share DeviceState objects between group states. GetUsableDeviceProperties
 * supplies the property IDs an entry reaches.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using LumosLIB.Kernel.Scene.Fanning;
using LumosLIB.Tools;
using org.symefen.lumos.Kernel.GUISession;
using org.symefen.lumos.Kernel.DeviceProperties;
using org.symefen.lumos.Kernel.Project;
using org.symefen.lumos.Kernel.Devices;
using org.symefen.lumos.Kernel.PropertyValue;
using org.symefen.lumos.Kernel.Scene.Preset;
using LumosLIB.GUI.Windows.Programmer;
using System.Collections.ObjectModel;

namespace org.symefen.lumos.Kernel.Scene.Entry
{
    public static class SceneEntryTools
    {
        /// <summary>
        /// Discards the lists of deleted and added IDs; use the overload with out parameters when
        /// the caller must react to the change.
        /// </summary>
        public static void MapSceneEntry(ISceneEntry entry, String sessionName, String[] deviceIDs, String[] knownGroupIDs)
        {
            ReadOnlyCollection<DevicePropertyID> deletedIds = null;
            ReadOnlyCollection<DevicePropertyID> newIds = null;

            MapSceneEntry(entry, sessionName, deviceIDs, knownGroupIDs, out deletedIds, out newIds);
        }
        public static void MapSceneEntry(ISceneEntry entry, String sessionName, String[] deviceIDs, String[] knownGroupIDs, out ReadOnlyCollection<DevicePropertyID> deletedIds, out ReadOnlyCollection<DevicePropertyID> newIds)
        {
            // Device and group IDs are merged into one array and passed together to
            // createSelectedDeviceGroup, whose group then drives the mapping.
            var arrangedentities = deviceIDs.NullToEmpty().Concat(knownGroupIDs.NullToEmpty()).NotNull().ToArray();
            IDeviceGroup newGroup = DeviceManager.getInstance().createSelectedDeviceGroup(arrangedentities, sessionName, false);

            MapSceneEntry(entry, newGroup, out deletedIds, out newIds);
        }
        public static void MapSceneEntry(ISceneEntry entry, IDeviceGroup newGroup)
        {
            ReadOnlyCollection<DevicePropertyID> deletedIds = null;
            ReadOnlyCollection<DevicePropertyID> newIds = null;

            MapSceneEntry(entry, newGroup, out deletedIds, out newIds);
        }
        /// <summary>
        /// Rebinds the entry to newGroup and keeps its property, value and value filters. It then
        /// reports which device property IDs stopped or started being usable. Example: usable IDs
        /// {A, B} before and {B, C} after give deletedIds {A} and newIds {C}.
        /// </summary>
        public static void MapSceneEntry(ISceneEntry entry, IDeviceGroup newGroup, out ReadOnlyCollection<DevicePropertyID> deletedIds, out ReadOnlyCollection<DevicePropertyID> newIds)
        {
            // Snapshot of the IDs reachable before the change, disabled devices included; it must
            // be taken first because the entry is modified below.
            List<DevicePropertyID> delIds = GetUsableDeviceProperties(entry, true).Select(c => c.getDevicePropertyID()).ToList();
            List<DevicePropertyID> newids = new List<DevicePropertyID>();

            // Get new used property from the new group equal to the previous used.
            IDeviceProperty newProp = newGroup.PropertiesUnion.FirstOrDefault(c => c.Equals(entry.DeviceProperty));
            // If newGroup lacks an equal property, an InvalidOperationException is thrown before
            // the entry is touched, so the entry keeps its old group and value.
            if (newProp != null)
            {
                // Set the new group and the new mapped property to the entry
                entry.DeviceGroup = newGroup;

                // The new value instance is built from the old raw value, so the mapped entry
                // keeps its setting under the new group's property object.
                IPropertyValue pv = newProp.getValueInstance(entry.PropertyValue.Value);

                // Copy the filters
                foreach (var item in entry.PropertyValue.ValueFilter)
                    pv.addValueFilter(item);

                entry.PropertyValue = pv;
            }
            else
                throw new InvalidOperationException("Unable to Map Entry because newGroup doesn't have Property: " + entry.DeviceProperty.Name);

            // Save the devices that will usable after the mapping.
            // (For calculating removed or added ids)
            foreach (var item in entry.UsableDeviceProperties.Select(c => c.getDevicePropertyID()))
            {
                // Each ID still present afterwards is struck from the old list. Whatever is left
                // there was lost, and IDs that were never in it are new. List.Remove drops only
                // one occurrence per call.
                if (!delIds.Remove(item))
                    newids.Add(item);
            }

            deletedIds = delIds.AsReadOnly();
            newIds = newids.AsReadOnly();
        }

        /// <summary>
        /// Linear scan that returns the value of the first key, in dictionary enumeration order,
        /// whose DeviceID matches, and passes that key back through the out parameter. With no
        /// match or an empty dictionary it returns null and a default key.
        /// </summary>
        public static IPropertyValue FindDevicePropertyValue<T>(Dictionary<DevicePropertyID, T> values, String deviceID, out DevicePropertyID devicePropertyId) where T : IOutputValue
        {
            foreach (var item in values)
            {
                devicePropertyId = item.Key;
                if (item.Key.DeviceID.Equals(deviceID))
                {
                    return item.Value.getPropertyValue();
                }
            }

            devicePropertyId = default(DevicePropertyID);
            return null;
        }

        public static IPropertyValue FindDevicePropertyValue(String deviceID, ISceneEntry entry, out DevicePropertyID devicePropertyId)
        {
            // Values are taken at timestamp 0 with the flag false, unlike the GUI state building,
            // which asks for -1 and true.
            Dictionary<DevicePropertyID, IPropertyValue> values = entry.getFannedPropertyValue(new RealtimeTimestamp(0), false);

            return FindDevicePropertyValue(values, deviceID, out devicePropertyId);
        }

        /// <summary>
        /// Same first-match scan as FindDevicePropertyValue, but for plain fade or delay numbers;
        /// null, not 0, means the device has no entry.
        /// </summary>
        public static long? FindFadeOrDelayValue(Dictionary<DevicePropertyID, long> values, String deviceID, out DevicePropertyID devicePropertyId)
        {
            foreach (var item in values)
            {
                devicePropertyId = item.Key;
                if (item.Key.DeviceID.Equals(deviceID))
                    return item.Value;
            }

            devicePropertyId = default(DevicePropertyID);
            return null;
        }

        /// <summary>
        /// Any view mode other than FADE or DELAY, VALUE included, yields value states.
        /// </summary>
        public static IList<GroupState> GenerateStates(this IList<ISceneEntry> entrys, EViewMode viewMode)
        {
            switch (viewMode)
            {
                case EViewMode.VALUE:
                    return GenerateValueStates(entrys);
                case EViewMode.FADE:
                case EViewMode.DELAY:
                    return GenerateFadeDelayStates(entrys, viewMode);
                default:
                    return GenerateValueStates(entrys);
            }
        }

        /// <summary>
        /// Builds one GroupState per property and group found in the entries, each holding the
        /// DeviceStates of its devices that have a fanned value.
        /// </summary>
        private static IList<GroupState> GenerateValueStates(IList<ISceneEntry> entrys)
        {
            Dictionary<DevicePropertyID, GroupState> retGroupStates = new Dictionary<DevicePropertyID, GroupState>();
            Dictionary<DevicePropertyID, DeviceState> devEntrysDict = new Dictionary<DevicePropertyID, DeviceState>();

            // Walking backwards lets later entries win: once a state exists for a property and
            // group, earlier entries for that pair are skipped. Example: if entries at indexes 0
            // and 1 both set Dimmer on group G, index 1 creates the state and index 0 is ignored.
            for (int i = entrys.Count - 1; i >= 0; --i)
            {
                ISceneEntry e = entrys[i];
                Dictionary<DevicePropertyID, IPropertyValue> values = e.getFannedPropertyValue(new RealtimeTimestamp(-1), true); // look at the value with fanning.
                DevicePropertyID id = new DevicePropertyID(e.DeviceProperty.ID, e.DeviceGroup.ID);

                // The check uses the entry's own group key, so an entry is also skipped when a
                // later entry that covers this group as a sub-group has already created that
                // state.
                if (!retGroupStates.ContainsKey(id))
                {
                    // Left is the device and Right is the group it is reached through, so devices
                    // in sub-groups produce group states keyed by the sub-group.
                    foreach (var devinplus in e.DeviceGroup.DevicesUnion)
                    {
                        DevicePropertyID grstateID = new DevicePropertyID(e.DeviceProperty.ID, devinplus.Right.ID);
                        DevicePropertyID value_id;
                        IPropertyValue deviceValue = FindDevicePropertyValue(values, devinplus.Left.ID, out value_id);

                        // Devices with no fanned value in this entry get no DeviceState and create
                        // no group state.
                        if (deviceValue != null)
                        {
                            // DeviceStates are cached by the value's key, so a device reached
                            // through several group states is represented by one shared object.
                            if (!devEntrysDict.ContainsKey(value_id))
                            {
                                String deviceName = devinplus.Left.ID;
                                String presetName = value_id.PropertyID;
                                String groupName = devinplus.Right.ID;
                                String propID = e.DeviceProperty.ID;
                                String GroupName = devinplus.Right.Name;
                                String DeviceName = devinplus.Left.Name;
                                String propName = e.DeviceProperty.Name;

                                DeviceState devEntry = new DeviceState(deviceName, DeviceName, presetName, propName, e.DeviceProperty.PropertyType, (e).ID, deviceValue.GUIValue, groupName, propID, GroupName, e.SavedTag);
                                SetFromPreset(devEntry, e);

                                devEntrysDict[value_id] = devEntry;
                            }

                            DeviceState devState = devEntrysDict[value_id];

                            GroupState retGroupState;
                            if (!retGroupStates.ContainsKey(grstateID))
                            {
                                // Only the state for the entry's own group shows the entry's GUI
                                // value; sub-group states get null.
                                retGroupState = new GroupState(devinplus.Right.ID, devinplus.Right.Name, e.DeviceProperty.ID, e.DeviceProperty.Name, e.DeviceProperty.PropertyType, e.ID, id.Equals(grstateID) ? e.PropertyValue.GUIValue : null, devinplus.Right.Temporary, e.SavedTag);
                                SetFromPreset(retGroupState, e);

                                retGroupStates[grstateID] = retGroupState;
                            }

                            retGroupStates[grstateID].addDeviceState(devState);
                        }
                    }
                }
            }

            return retGroupStates.Values.ToList();
        }

        /// <summary>
        /// Uses the same backwards walk and skip rule as the value states, but DeviceStates carry
        /// per-device delay or fade numbers and group states carry the entry's fanned delay or
        /// fade.
        /// </summary>
        private static IList<GroupState> GenerateFadeDelayStates(IList<ISceneEntry> entrys, EViewMode viewMode)
        {
            Dictionary<DevicePropertyID, GroupState> retGroupStates = new Dictionary<DevicePropertyID, GroupState>();
            Dictionary<DevicePropertyID, DeviceState> devEntrysDict = new Dictionary<DevicePropertyID, DeviceState>();

            for (int i = entrys.Count - 1; i >= 0; --i)
            {
                ISceneEntry e = entrys[i];
                // Any mode other than DELAY reads fades; GenerateStates only sends FADE or DELAY
                // here.
                IReadOnlyDictionary<String, long> delaysFades = (viewMode == EViewMode.DELAY) ? e.GUIDeviceDelay : e.GUIDeviceFade;
                DevicePropertyID id = new DevicePropertyID(e.DeviceProperty.ID, e.DeviceGroup.ID);

                if (!retGroupStates.ContainsKey(id))
                {
                    foreach (var item in e.DeviceGroup.DevicesUnion)
                    {
                        DevicePropertyID grstateID = new DevicePropertyID(e.DeviceProperty.ID, item.Right.ID);
                        // The device's usable property ID, disabled devices included, serves as
                        // the cache key; it is recomputed for every device pair, and a device
                        // without one is skipped.
                        DevicePropertyID propID = SceneEntryTools.GetUsableDeviceProperties(e, true).Select(c => c.getDevicePropertyID()).Where(c => c.DeviceID.Equals(item.Left.ID)).FirstOrDefault();
                        if (propID.Empty)
                            continue;

                        // add the device entries (with delay/fade) to the group entries
                        if (!devEntrysDict.ContainsKey(propID))
                        {
                            String deviceName = item.Left.ID;
                            String presetName = propID.PropertyID;
                            String groupName = item.Right.ID;

                            String propIDStr = e.DeviceProperty.ID;
                            String GroupName = item.Right.Name;
                            String DeviceName = item.Left.Name;
                            String propName = e.DeviceProperty.Name;

                            // A device missing from the delay/fade map gets null rather than 0.
                            DeviceState devEntry = new DeviceState(deviceName, DeviceName, presetName, propName, e.DeviceProperty.PropertyType, (e).ID, delaysFades.ContainsKey(item.Left.ID) ? delaysFades[item.Left.ID] : (long?)null, groupName, propIDStr, GroupName, e.SavedTag);
                            SetFromPreset(devEntry, e);
                            devEntrysDict[propID] = devEntry;
                        }

                        DeviceState devState = devEntrysDict[propID];

                        if (!retGroupStates.ContainsKey(grstateID))
                        {
                            NumericFannedValue curVal = null;

                            switch (viewMode)
                            {
                                case EViewMode.DELAY:
                                    curVal = e.GUIDelay;
                                    break;
                                case EViewMode.FADE:
                                    curVal = e.GUIFade;
                                    break;
                                default:
                                    break;
                            }

                            // Unlike the value states, this group state takes the entry's own
                            // group ID, name and Temporary flag, even when it is keyed by a
                            // sub-group.
                            GroupState newGroupState = new GroupState(e.DeviceGroup.ID, e.DeviceGroup.Name, e.DeviceProperty.ID, e.DeviceProperty.Name, e.DeviceProperty.PropertyType, (e).ID, (object)curVal, e.DeviceGroup.Temporary, e.SavedTag);
                            SetFromPreset(newGroupState, e);

                            retGroupStates[grstateID] = newGroupState;
                        }

                        retGroupStates[grstateID].addDeviceState(devState);
                    }
                }
            }

            var vals = retGroupStates.Values.ToList();

            return vals;
        }


        /// <summary>
        /// Only preset entries are marked; a preset entry whose Preset is null is labelled with the
        /// placeholder text instead of a name.
        /// </summary>
        private static void SetFromPreset(DeviceOrGroupState state, ISceneEntry e)
        {
            if (e is IPresetEntry)
            {
                IPresetEntry pe = (IPresetEntry)e;
                state.FromPreset = (pe.Preset != null) ? pe.Preset.Name : "Error: ???";
            }
        }

        /// <summary>
        /// Turns a preset entry into a standalone scene entry with a fresh GUID ID, copying delay,
        /// fade, fade curve and group.
        /// </summary>
        public static ISceneEntry CreateFromPresetEntry(IPresetEntry entry)
        {
            ISceneEntry newEntry = Entry.Factory.SceneEntryFactory.CreateSceneEntry();
            newEntry.Delay = entry.Delay;
            newEntry.DeviceGroup = entry.DeviceGroup;
            newEntry.Fade = entry.Fade;
            newEntry.FadeCurve = entry.FadeCurve;
            // The member preset value is preferred, falling back to the entry's own value when it
            // is null.
            var pv = entry.MemberPresetPropertyValue;
            if (pv == null) pv = entry.PropertyValue;
            newEntry.PropertyValue = pv.deepClone();

            return newEntry;
        }

        /// <summary>
        /// An entry that is already a preset entry is returned as a copy. Any other entry becomes a
        /// new preset entry that points back to it by ID and uses its container as the preset.
        /// </summary>
        public static IPresetEntry CreateFromSceneEntry(ISceneEntry entry)
        {
            if (entry is IPresetEntry)
                return (IPresetEntry)entry.copy();

            IPresetEntry newEntry = Entry.Factory.SceneEntryFactory.CreatePresetEntry();
            // The container is cast directly, so a container that is not an IPreset throws
            // InvalidCastException.
            newEntry.Preset = (IPreset)entry.EntryContainer;
            newEntry.PresetEntryID = entry.ID;
            newEntry.FadeCurve = entry.FadeCurve;
            return newEntry;
        }

        /// <summary>
        /// Narrows a group to what the programmer filter lets through. Returns org itself when
        /// nothing is filtered out, a new group of the included devices and sub-groups when some
        /// remain, and null when none remain or a non-temporary group is excluded.
        /// </summary>
        public static IDeviceGroup CreateMatchingDeviceGroup(ProgrammerFilterPredicate predicate, IDeviceGroup org, String groupPropertyId)
        {
            // SingleOrDefault throws if the union holds more than one property with this ID; null
            // means no property check is applied to devices.
            IDeviceProperty prop = org.PropertiesUnion.SingleOrDefault(c => c.ID.Equals(groupPropertyId));

            if (org.Temporary)
            {
                // for performance reasons we don't generate new groups in temporary groups
                String gID = org.ID;
                int matchingDevices = 0;
                int matchingGroups = 0;
                List<String> devIDs = new List<String>();
                List<String> grpIDs = new List<String>();

                foreach (var item in org.DevicesUnion)
                {
                    // Pairs whose group is org itself are direct devices; every other pair names a
                    // sub-group, which is counted once.
                    if (item.Right.ID.Equals(gID))
                    {
                        // Every direct device is counted but kept only if it has the property and
                        // the filter includes that property, so a device lacking the property
                        // forces a new group.
                        if (prop == null || item.Left.Properties.Any(c => c.Equals(prop) && predicate.IsPropertyIncluded(c.ID)))
                        {
                            devIDs.Add(item.Left.ID);
                        }
                        matchingDevices++;
                    }
                    else if(!grpIDs.Contains(item.Right.ID))
                    {
                        grpIDs.Add(item.Right.ID);
                        matchingGroups++;
                    }
                }

                String[] includedDevIDs = devIDs.Where(c => predicate.IsDeviceIncluded(c)).ToArray();
                String[] includedGrpIDs = grpIDs.Where(c => predicate.IsGroupIncluded(c)).ToArray();

                // Example: with 3 direct devices and 1 sub-group, if the filter drops one device,
                // 2 ≠ 3 and a new group with 2 devices plus the sub-group is built.
                if (matchingDevices == includedDevIDs.Length && matchingGroups == includedGrpIDs.Length)
                    return org;
                else if(includedDevIDs.Length > 0 || includedGrpIDs.Length > 0)
                {
                    // Create a temporary group
                    IDeviceGroup newGroup = DeviceManager.getInstance().createSelectedDeviceGroup(includedDevIDs, predicate.SessionName, false);
                    foreach (var item in includedGrpIDs)
                    {
                        // Sub-group IDs that the DeviceManager cannot resolve are left out
                        // silently.
                        IDeviceGroup g = DeviceManager.getInstance().GetDeviceGroupByID(item);
                        if (g != null)
                            newGroup.addGroup(g);
                    }

                    return newGroup;
                }                
            }
            else
            {
                // Non-temporary groups are kept or dropped as a whole; their devices are not
                // filtered.
                if (predicate.IsGroupIncluded(org.ID))
                    return org;
            }

            return null;
        }


        public static ReadOnlyCollection<IDeviceProperty> GetUsableDeviceProperties(this ISceneEntry entry, bool includeDisabledDevices = false)
        {
            return GetUsableDeviceProperties(entry.DeviceGroup.Devices, entry.DeviceProperty, includeDisabledDevices);
        }

        public static ReadOnlyCollection<IDeviceProperty> GetUsableDeviceProperties(this IEnumerable<IDevice> devices, IDeviceProperty prop, bool includeDisabledDevices = false)
        {
            // By default only enabled devices count. Each returned item is a device's own property
            // equal to prop, so the list is empty when no device has it.
            var query = includeDisabledDevices ? devices : devices.Where(c => c.Enabled);
            return query.SelectMany(c => c.Properties).Where(c => c.Equals(prop)).ToList().AsReadOnly();
        }
    }
}
