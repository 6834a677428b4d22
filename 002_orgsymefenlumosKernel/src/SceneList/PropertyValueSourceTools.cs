/*
 * Finds which scene, and possibly which presets, supply a property value at a given position in a
 * scene list. Both public methods walk backwards from the index and stop at the first scene that
 * has a matching entry. They then build a chain of PropertyValueSource objects: the scene
 * outermost, then the scene's referenced preset if there is one, then the preset chain of the
 * entry. The device variant matches through temporary device groups that contain the device, while
 * the group variant matches group and property IDs directly. Null is returned when no scene up to
 * the index matches.
 */
using System;
using System.Linq;

using org.symefen.lumos.Kernel.Devices;
using org.symefen.lumos.Kernel.DeviceProperties;
using org.symefen.lumos.Kernel.Scene;
using org.symefen.lumos.Kernel.Scene.Entry;
using org.symefen.lumos.Kernel.SceneList;

using LumosLIB.Kernel.Log;
using LumosLIB.Tools;

namespace org.symefen.lumos.Kernel.SceneList
{
    /// <summary>
    /// Enthält Helfermethoden für <see cref="PropertyValueSource"/>.
    /// </summary>
    public static class PropertyValueSourceTools
    {
        /// <summary>
        /// Used only to warn about scenes whose preset reference cannot be resolved.
        /// </summary>
        private static readonly ILumosLog log = LumosLogger.getInstance(typeof(PropertyValueSourceTools));

        /// <summary>
        /// Ermittelt Werte-Quellen-Informationen aus einer Scenelist am referenzierten Index für eine bestimmte Gerätegruppeneigenschaft.
        /// </summary>
        /// <param name="deviceID">Die ID des Geräts für das der Wert gültig ist</param>
        /// <param name="devicePropertyID">Die ID der Eigenschaft für die der Wert gültig ist</param>
        /// <param name="scenelist">Die Quell-Scenelist</param>
        /// <param name="index">Der zu ermittelnde Index innerhalb der Scenelist</param>
        /// <returns>ein partiel befülltes Objekt <see cref="PropertyValueSource"/> oder null im Fehlerfall.</returns>
        public static PropertyValueSource FromScenelistAndIndexForDevice(string deviceID, string devicePropertyID,
                                                                           ISceneList scenelist, int index)
        {
            // Null arguments throw, so a null result always means that no source was found.
            if (deviceID == null)
                throw new ArgumentNullException("deviceID");
            if (devicePropertyID == null)
                throw new ArgumentNullException("devicePropertyID");
            if (scenelist == null)
                throw new ArgumentNullException("scenelist");

            var scenes = scenelist.Scenes;
            // Returning here also keeps the clamp below from turning the index into -1.
            if (scenes.Empty())
                return null;

            // An out-of-range index falls back to the last scene. For example, with 5 scenes,
            // index 9 or -1 both become 4.
            if (index < 0 || index >= scenes.Count)
                index = scenes.Count - 1;

            // Searching backwards makes the nearest scene at or before the index win over earlier
            // ones.
            for(var i = index; i >= 0; i--)
            {
                var scene = scenes[i];

                // Only entries whose device group is Temporary count. For each entry, the first
                // device with deviceID is taken, and the entry is kept if that device has a
                // property with devicePropertyID. The entry's own DeviceProperty is not compared,
                // and the last qualifying entry in the scene wins.
                var entry = (from c in scene.SceneEntrys where c.DeviceGroup.Temporary select new { Entry = c, Device = c.DeviceGroup.Devices.FirstOrDefault(d => d.ID == deviceID) }).Where(
                    c => c.Device != null && c.Device.Properties.Any(p => p.ID == devicePropertyID)).Select(c => c.Entry).LastOrDefault();

                // A scene with no matching entry is skipped, and the search continues with the
                // scene before it.
                if (entry == null)
                    continue;

                PropertyValueSource presetInfo = null;
                // This is null unless the entry itself is a resolvable preset reference.
                var ret = GetPresetPropertyValueSource(entry);

                // When the whole scene references a preset, that preset becomes a level between
                // the scene and the entry's own preset chain.
                if (scene.Type == ESceneType.PRESET_REFERENCE)
                {
                    var ps = scene as IPresetScene;
                    if (ps != null)
                    {
                        if (ps.Preset != null)
                        {
                            presetInfo =
                                new PropertyValueSource(
                                    ps.Preset.ID, ps.Preset.Name, EPropertyValueSourceType.PRESET_REFERENCE, ret);
                        }
                        else
                        {
                            log.Warn("PresetScene with empty Preset: {0}, Index {1}, Cuelist {2}", ps.Name, index, scenelist.Name);
                        }
                    }
                    else
                    {
                        log.Warn("Scene returned Type=PRESET_REFERENCE but doesn't implement IPresetScene Interface: {0}, Index {1}, Cuelist {2}", scene.Name, index, scenelist.Name);
                    }
                }

                // The display text puts the GUI number first; GUINumber 3 with Name "Intro" gives
                // "3 - Intro". The inner source is the scene preset when one was found, otherwise
                // the entry chain, which may be null.
                var info = new PropertyValueSource(scene.ID, string.Format("{1} - {0}", scene.Name, scene.GUINumber), EPropertyValueSourceType.SCENE, presetInfo ?? ret);
                // Group and property IDs come from the matched entry, while the device IDs come
                // from the arguments. The result therefore identifies the value at both group and
                // device level.
                info.GroupID = entry.DeviceGroup.ID;
                info.PropertyID = entry.DeviceProperty.ID;
                info.DeviceID = deviceID;
                info.DevicePropertyID = devicePropertyID;

                return info;
            }
            return null;
        }
        /// <summary>
        /// Ermittelt Werte-Quellen-Informationen aus einer Scenelist am referenzierten Index für eine bestimmte Gerätegruppeneigenschaft.
        /// </summary>
        /// <param name="deviceGroupID">The ID of the device group.</param>
        /// <param name="deviceGroupPropertyID">The ID of the device group property.</param>
        /// <param name="scenelist">Die Quell-Scenelist</param>
        /// <param name="index">Der zu ermittelnde Index innerhalb der Scenelist</param>
        /// <returns>
        /// ein partiel befülltes Objekt <see cref="PropertyValueSource" /> oder null im Fehlerfall.
        /// </returns>
        public static PropertyValueSource FromScenelistAndIndexForGroup(string deviceGroupID, string deviceGroupPropertyID,
                                                                           ISceneList scenelist, int index)
        {
            if (deviceGroupID == null)
                throw new ArgumentNullException("deviceGroupID");
            if (deviceGroupPropertyID == null)
                throw new ArgumentNullException("deviceGroupPropertyID");
            if (scenelist == null)
                throw new ArgumentNullException("scenelist");

            var scenes = scenelist.Scenes;
            if (scenes.Empty())
                return null;

            if (index < 0 || index >= scenes.Count)
                index = scenes.Count - 1;

            for (var i = index; i >= 0; i--)
            {
                var scene = scenes[i];

                // Unlike the device variant, there is no Temporary filter here; both IDs must
                // match exactly, and the last such entry in the scene is used.
                var entry = scene.SceneEntrys.LastOrDefault(c => c.DeviceGroup.ID.Equals(deviceGroupID) && c.DeviceProperty.ID.Equals(deviceGroupPropertyID));

                if (entry == null)
                    continue;

                PropertyValueSource presetInfo = null;
                var ret = GetPresetPropertyValueSource(entry);

                if (scene.Type == ESceneType.PRESET_REFERENCE)
                {
                    var ps = scene as IPresetScene;
                    if (ps != null)
                    {
                        if (ps.Preset != null)
                        {
                            presetInfo =
                                new PropertyValueSource(
                                    ps.Preset.ID, ps.Preset.Name, EPropertyValueSourceType.PRESET_REFERENCE, ret);
                        }
                        else
                        {
                            log.Warn("PresetScene with empty Preset: {0}, Index {1}, Cuelist {2}", ps.Name, index, scenelist.Name);
                        }
                    }
                    else
                    {
                        log.Warn("Scene returned Type=PRESET_REFERENCE but doesn't implement IPresetScene Interface: {0}, Index {1}, Cuelist {2}", scene.Name, index, scenelist.Name);
                    }
                }

                var info = new PropertyValueSource(scene.ID, string.Format("{1} - {0}", scene.Name, scene.GUINumber), EPropertyValueSourceType.SCENE, presetInfo ?? ret);
                // Only the group-level IDs are filled; DeviceID and DevicePropertyID stay unset.
                info.GroupID = deviceGroupID;
                info.PropertyID = deviceGroupPropertyID;

                return info;
            }
            return null;
        }

        /// <summary>
        /// Recursively follows preset references and builds the chain outermost first. If an entry
        /// points to preset A's entry, which in turn points to preset B's plain entry, the result
        /// is A (PRESET_VALUE) wrapping B (PRESET_VALUE) wrapping null.
        /// </summary>
        private static PropertyValueSource GetPresetPropertyValueSource(ISceneEntry entry)
        {
            if (entry.Type == ESceneEntryType.PRESET_REFERENCE)
            {
                var prefEntry = entry as IPresetEntry;
                // The chain ends with null if the type claims a preset reference but the object is
                // not an IPresetEntry, or if the preset or the referenced entry is missing.
                if (prefEntry != null && prefEntry.Preset != null && prefEntry.Preset[prefEntry.PresetEntryID] != null)
                {
                    var refEntry = prefEntry.Preset[prefEntry.PresetEntryID];
                    var ret = GetPresetPropertyValueSource(refEntry);
                    return new PropertyValueSource(prefEntry.Preset.ID, prefEntry.Preset.Name,
                                                   EPropertyValueSourceType.PRESET_VALUE, ret);
                }
            }

            // A plain value entry ends the recursion, so the innermost link of every chain has a
            // null inner source.
            return null;
        }
    }
}
