/*
 * A scene entry bound to a preset, with a preset entry ID and preset type, exposing its target
 * devices as strings and a member preset property value.
 */
using System.Collections.Generic;
using org.symefen.lumos.Kernel.Devices;
using org.symefen.lumos.Kernel.Naming;
using org.symefen.lumos.Kernel.PropertyValue;
using org.symefen.lumos.Kernel.Scene.Preset;
using org.symefen.lumos.Kernel.Resource;
using org.symefen.lumos.Kernel.HAL;
using org.symefen.lumos.Kernel.Scene.Fanning;

namespace org.symefen.lumos.Kernel.Scene.Entry {
    public interface IPresetEntry : ISceneEntry, IGUISceneEntry {

        IEnumerable<string> TargetDevices { get; }
        IPropertyValue MemberPresetPropertyValue { get; }

        IPreset Preset { get; set; }
        string PresetEntryID { get; set; }
        EPresetType PresetType { get; set; }
    }
}
