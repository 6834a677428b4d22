/*
 * Groups devices by the device group that holds them, and writes or reads a list of devices and
 * groups as children of a managed tree item. Saving stores only a "Device" or "Group" child
 * carrying the ID. Loading passes each stored ID to caller-supplied lookups, so those lookups must
 * resolve the IDs that saving wrote.
 */
using System;
using System.Collections.ObjectModel;
using System.Collections.Generic;
using org.symefen.lumos.Kernel.Exceptions;
using org.symefen.lumos.Kernel.Resource;
using LumosLIB.Kernel.Log;
using LumosLIB.Tools;
using LumosLIB.Tools.I18n;

namespace org.symefen.lumos.Kernel.Devices {
    public static class DeviceGroupTools {

    	/// <summary>
    	/// Collects the device list for each group, then wraps each list read-only. For example,
    	/// the pairs (d1,g1), (d2,g1), (d1,g2) give g1 → [d1,d2] and g2 → [d1].
    	/// </summary>
    	public static ReadOnlyCollection<Pair<IDeviceGroup, ReadOnlyCollection<IDevice>>> GetDevicesFromGroup(IDeviceGroup group, bool includeDuplicates) {
    		var result = new Dictionary<IDeviceGroup, List<IDevice>>();
    		// Left is the device and Right the group it belongs to.
    		foreach(var pair in (includeDuplicates ? group.DevicesInAllGroups : group.DevicesUnion)) {
    			if(!result.ContainsKey(pair.Right))
    				result[pair.Right] = new List<IDevice>();
    			result[pair.Right].Add(pair.Left);
    		}
    		var tmp = new List<Pair<IDeviceGroup, ReadOnlyCollection<IDevice>>>();
    		foreach(var pair in result) {
    			tmp.Add(Pair.Create(pair.Key, pair.Value.AsReadOnly()));
    		}
    		return tmp.AsReadOnly();
    	}
    	
        public static void SaveDevicesAndGroupsToManagedTree(ManagedTreeItem item, IEnumerable<IDeviceOrGroup> devicesAndGroups) {
        	foreach(var devOrGrp in devicesAndGroups.NullToEmpty().NotNull()) {
        		// Any non-null item that is not an IDevice is written as a group, so groups are
        		// told apart from devices only by this type test.
        		if(devOrGrp is IDevice) {
                	var child = new ManagedTreeItem("Device");
                    child.setValue("DeviceID", devOrGrp.ID);
                    item.AddChild(child);
        		} else if(devOrGrp != null) {
        			var child = new ManagedTreeItem("Group");
                    child.setValue("GroupID", devOrGrp.ID);
                    item.AddChild(child); 
        		} else {
        			throw new InvalidOperationException();
        		}
                    
        	}
        }
        
        private static readonly ILumosLog log = LumosLogger.getInstance(typeof(DeviceGroupTools));
        
        /// <summary>
        /// An iterator method, so even the null checks on the lookups run only when enumeration
        /// starts, not at the call.
        /// </summary>
        public static IEnumerable<IDeviceOrGroup> LoadDevicesAndGroupsFromManagedTree(ManagedTreeItem item, Func<string, IDevice> deviceLookup, Func<string, IDeviceGroup> groupLookup) {
            if(deviceLookup == null) throw new ArgumentNullException("deviceLookup");
            if(groupLookup == null) throw new ArgumentNullException("groupLookup");
            foreach (ManagedTreeItem child in item.Children) {
                // Names match case-insensitively; children with any other name are skipped
                // silently.
                switch (child.Name.ToLowerInvariant()) {
                    case "device": {
                        // Throwing ends the enumeration part-way; items already yielded stay with
                        // the caller.
                        if (!child.hasValue<string>("DeviceID")) throw ItemLoadException.UnableToLoad("DeviceID", "DeviceGroup");
                        var device = deviceLookup(child.getValue<string>("DeviceID"));
                        if (device == null) throw new ItemLoadException(Translatable._("A Device with the ID {0} doesn't exist", child.getValue<string>("DeviceID")));
                        // A disposed device is logged as an error but still returned.
                        if (device.IsDisposed) log.Error("DeviceLookup returned a Disposed Device: {0}", device.Name );
                        yield return device;
                        break;
                    }
                    case "group": {
                        if (!child.hasValue<string>("GroupID")) throw ItemLoadException.UnableToLoad("GroupID", "DeviceGroup");
                        var group = groupLookup(child.getValue<string>("GroupID"));
                        if (group == null) throw new ItemLoadException(Translatable._("A DeviceGroup with the ID {0} doesn't exist", child.getValue<string>("GroupID")));
                        if (group.IsDisposed) log.Error("GroupLookup returned a Disposed Group: {0}", group.Name );
                        yield return group;
                        break;
                    }
                }
            }
        }
    }
    
}
