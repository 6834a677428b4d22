/*
 * Builds a fresh scene that initialises one device, holding one scene entry per device property.
 * Every entry is tied to the same newly created device group wrapping that device.
 */
using org.symefen.lumos.Kernel.DeviceProperties;
using org.symefen.lumos.Kernel.Scene;
using org.symefen.lumos.Kernel.Scene.Entry;
using org.symefen.lumos.Kernel.Scene.Entry.Factory;
using System;
using System.Collections.Generic;
using System.Linq;

namespace org.symefen.lumos.Kernel.Devices
{
    public static class DeviceTools
    {
        public static IScene CreateInitializationScene(IDevice device)
        {
            var newScene = SceneFactory.CreateScene(null);
            var deviceGroup = new DeviceGroup(Guid.NewGuid().ToString(), true, device);
            List<ISceneEntry> entries = new List<ISceneEntry>();
            // Properties are sorted so that those with CanHideBeam false come before those with it
            // true. Within each half they are sorted by PropertyType in descending order. Each
            // property then contributes the entries produced by createPropertySceneEntries.
            foreach (var entry in device.Properties.OrderBy(c => c.CanHideBeam).ThenByDescending(c => c.PropertyType).SelectMany(p => createPropertySceneEntries(p)))
            {
                entry.DeviceGroup = deviceGroup;
                entries.Add(entry);
            }
            // All entries are added in one call, after every entry has received the shared group.
            newScene.addSceneEntrys(entries);
            return newScene;
        }

        /// <summary>
        /// Lazy iterator that yields exactly one entry per property, whose value is the property's
        /// value instance.
        /// </summary>
        private static IEnumerable<ISceneEntry> createPropertySceneEntries(IDeviceProperty prop)
        {
            ISceneEntry des = SceneEntryFactory.CreateSceneEntry();
            des.PropertyValue = prop.getValueInstance();
            yield return des;
        }
    }
}
