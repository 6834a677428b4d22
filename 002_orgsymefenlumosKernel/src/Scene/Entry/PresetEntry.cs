/*
 * A scene entry that takes its property value, fade, delay and possibly its device group from one
 * member entry of a preset, selected by Preset plus PresetEntryID. It can narrow that preset's
 * device group to a stored list of device IDs. The deviceIDs list is the shared state: setting
 * DeviceGroup refills it, loading fills it from "DeviceIDs" children, copy duplicates it, and the
 * DeviceGroup getter intersects the preset's devices with it. Fade and Delay prefer the entry's
 * own values and fall back to the preset member's. The base class is told not to persist the
 * device property and value, and to persist the device group only when the preset does not supply
 * it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using org.symefen.lumos.Kernel.DeviceProperties;
using org.symefen.lumos.Kernel.Devices;
using org.symefen.lumos.Kernel.Exceptions;
using org.symefen.lumos.Kernel.GUISession;
using System.Collections;
using org.symefen.lumos.Kernel.Project;
using org.symefen.lumos.Kernel.Scene.Fanning;
using org.symefen.lumos.Kernel.Scene.Preset;
using org.symefen.lumos.Kernel.Resource;
using org.symefen.lumos.Kernel.PropertyValue;
using LumosLIB.Tools;
using LumosLIB.Tools.I18n;

namespace org.symefen.lumos.Kernel.Scene.Entry
{
    public sealed class PresetEntry : AbstractSceneEntry, IPresetEntry
    {
        /// <summary>
        /// Preset and PresetEntryID only count as set when Preset[PresetEntryID] returns a non-null
        /// member. Otherwise every preset-backed getter falls back to the base class or null.
        /// </summary>
        private IPreset preset = null;
        private String presetEntryId = null;
        /// <summary>
        /// IDs of the targeted devices. The list object also serves as the lock for refills and for
        /// the reads in DeviceGroup, copy and saving.
        /// </summary>
        private readonly List<String> deviceIDs = new List<String>();
        private EPresetType presetType = EPresetType.DEVICE_GROUP_AND_PROPERTY_VALUE_PRESET;

        internal PresetEntry(String id) : base(id, ESceneEntryType.PRESET) { }

        public IEnumerable<String> TargetDevices
        {
            // Wraps the live list, so later refills show through. This read does not take the
            // lock.
            get { return this.deviceIDs.AsReadOnly(); }
        }

        public override IDeviceGroup DeviceGroup
        {
            get
            {
                lock (this.deviceIDs)
                {
                    #region Is Already Device Group Preset
                    if (this.IsPresetDeviceGroup)
                    {
                        var presetDeviceGroup = this.Preset[this.PresetEntryID].DeviceGroup;

                        // When the type covers both group and value, the preset's group is used as
                        // is and the stored IDs are ignored. The code below therefore only runs
                        // for DEVICE_GROUP_PRESET.
                        if (this.PresetType == EPresetType.DEVICE_GROUP_AND_PROPERTY_VALUE_PRESET) return presetDeviceGroup;

                        var deviceIDs = presetDeviceGroup.Devices.Select(c => c.ID).ToList();

                        // If the stored IDs match the preset group's IDs, the preset's own group
                        // object is returned rather than a new one.
                        if (LumosTools.EqualsContent(deviceIDs, this.deviceIDs, null)) return presetDeviceGroup;
                        else
                        {
                            // Keeps only preset devices whose ID is also stored, in the preset's
                            // order. For example, preset devices A,B,C with stored B,C,D give B,C.
                            // Stored IDs that are not in the preset are dropped.
                            deviceIDs.RemoveAll(c => !this.deviceIDs.Contains(c));

                            // A new selected group is built on every such read.
                            var result =
                                DeviceManager.getInstance().createSelectedDeviceGroup(deviceIDs.ToArray(),
                                    Session.KERNEL_SESSION_NAME, false);
                            return result;
                        }
                    }
                    #endregion
                    // Used when no member resolves or the type is not a device-group kind.
                    return base.DeviceGroup;
                }
            }
            set
            {
                lock (this.deviceIDs)
                {
                    // The stored IDs become the filter used by the getter. A null group leaves
                    // them empty.
                    this.deviceIDs.Clear();

                    if (value != null)
                        this.deviceIDs.AddRange(value.Devices.Select(c => c.ID));
                }

                // The base keeps the group itself, which the getter falls back to and copy reads.
                base.DeviceGroup = value;
            }
        }

        public override IGUIDeviceProperty GUIDeviceProperty
        {
            get
            {
                // Keeps the property as is when the effective, possibly filtered, group has a
                // property with the same ID. Otherwise it takes the first union property that
                // Equals it. Failing both, it logs an error and still returns the original
                // property.
                org.symefen.lumos.Kernel.DeviceProperties.IDeviceProperty prop = this.DeviceProperty;

                IDeviceGroup dg = this.DeviceGroup;

                if (dg.PropertiesUnion.Any(c => c.ID == prop.ID))
                    return prop;
                else
                {
                    org.symefen.lumos.Kernel.DeviceProperties.IDeviceProperty intersectProp = dg.PropertiesUnion.FirstOrDefault(c => c.Equals(prop));

                    if (intersectProp != null) return intersectProp;
                    else
                    {
                        log.Error("Didn't find matching DeviceProperty for GUI. Searched for {0} in Group {1}", prop, dg);
                    }
                    return prop;
                }
            }
        }

        public override IPropertyValue PropertyValue
        {
            get
            {
                // The preset member's value is wrapped in a new PropertyValueReadOnlyWrapper on
                // every read.
                if (this.IsPresetPropertyValue)
                    return
                        new PropertyValueReadOnlyWrapper(this.MemberPresetPropertyValue);
                return base.PropertyValue;
            }
            // The value can only come from the preset member, so setting it always throws.
            set { throw new NotSupportedException("Setting PropertyValue is not supported by PresetEntry."); }
        }

        public IPropertyValue MemberPresetPropertyValue
        {
            get
            {
                // The unwrapped member value. It is null when no member resolves.
                if (this.IsPresetPropertyValue)
                    return this.Preset[this.PresetEntryID].PropertyValue;
                return null;
            }
        }

        public override IFannedValue Delay
        {
            get
            {
                // A delay set on this entry takes priority, then the preset member's delay. When
                // neither exists the result is null.
                IFannedValue delay = base.Delay;
                if (delay != null) return delay;
                if (this.IsPresetPropertyValue)
                    return this.Preset[this.PresetEntryID].Delay;
                return null;
            }
            set
            {
                base.Delay = value;
            }
        }

        public override IFannedValue Fade
        {
            get
            {
                // Same priority as Delay: own fade first, then the preset member's fade.
                IFannedValue fade = base.Fade;
                if (fade != null) return fade;
                if (this.IsPresetPropertyValue)
                    return this.Preset[this.PresetEntryID].Fade;
                return null;
            }
            set
            {
                base.Fade = value;
            }
        }

        public override ISceneEntry copy()
        {
            // The clone gets the same preset, entry ID and type under a new GUID. Only the
            // base-held values are then copied, via base.*, so preset-derived fallbacks are not
            // fixed into the clone.
            PresetEntry clone = (PresetEntry)this.CreateClonedInstance();
            // This setter refills the clone's deviceIDs from the group's devices. That is why the
            // list is cleared and replaced with this entry's stored IDs below.
            if (base.DeviceGroup != null)
                clone.DeviceGroup = base.DeviceGroup;
            if (base.Delay != null)
                clone.Delay = base.Delay;
            if (base.Fade != null)
                clone.Fade = base.Fade;
            clone.deviceIDs.Clear();
            lock (this.deviceIDs)
            {
                clone.deviceIDs.AddRange(this.deviceIDs);
            }
            return clone;
        }

        protected override AbstractSceneEntry CreateClonedInstance()
        {
            // A fresh GUID gives the clone its own identity.
            return new PresetEntry(Guid.NewGuid().ToString())
            {
                Preset = this.Preset,
                PresetEntryID = this.PresetEntryID,
                PresetType = this.PresetType
            };
        }

        public IPreset Preset
        {
            get { return this.preset; }
            set { this.preset = value; }
        }

        public String PresetEntryID
        {
            get { return this.presetEntryId; }
            set { this.presetEntryId = value; }
        }

        public override EPresetType? GUIPresetType
        {
            // Never null for this class.
            get { return this.PresetType; }
        }

        public EPresetType PresetType
        {
            get { return this.presetType; }
            set { this.presetType = value; }
        }

        public override bool IsValid
        {
            // Only checks that the preset member resolves. The device group contents are not
            // checked.
            get { return this.IsPresetPropertyValue; }
        }

        public override bool containsPreset(IPreset preset)
        {
            // With no preset, the base decides. Otherwise it matches this preset directly or asks
            // this preset whether it contains the given one.
            if (this.Preset == null) return base.containsPreset(preset);
            else if (this.Preset.Equals(preset)) return true;
            return this.Preset.containsPreset(preset);
        }

        public override void loadFromManagedTree(ManagedTreeItem item, LumosIOContext context)
        {
            // The preset is resolved before the base load runs. This means IsPresetDeviceGroup,
            // and so SaveAndLoadDeviceGroup, already reflect the stored preset at that point.
            if (item.GetChild("Preset") != null)
            {
                ManagedTreeItem presetItem = item.GetChild("Preset");

                // Both ID and EntryID are required. A preset child missing either throws.
                if (!presetItem.hasValue<String>("ID"))
                    throw ItemLoadException.UnableToLoadIn("ID", "Preset", "PresetEntry");
                if (!presetItem.hasValue<String>("EntryID"))
                    throw ItemLoadException.UnableToLoadIn("EntryID", "Preset", "PresetEntry");

                IPreset foundPreset = PresetManager.getInstance().GetPresetByID(presetItem.getValue<String>("ID"), context);

                // An unknown preset ID throws, as does an entry ID the preset lacks.
                if (foundPreset != null)
                {
                    this.Preset = foundPreset;
                    this.PresetEntryID = presetItem.getValue<String>("EntryID");
                    if (this.Preset[this.PresetEntryID] == null)
                        throw new ItemLoadException(
                            Translatable._("Preset doesn't contain an Entry with ID: {0}", this.PresetEntryID));
                    // PresetType is optional. When absent, the current value (by default
                    // DEVICE_GROUP_AND_PROPERTY_VALUE_PRESET) stays.
                    if(presetItem.hasValue<EPresetType>("PresetType"))
                        this.PresetType = presetItem.getValue<EPresetType>("PresetType");
                }
                else
                    throw new ItemLoadException(Translatable._("A Preset with the ID {0} doesn't exist",
                        presetItem.getValue<String>("ID")));
            }
            base.loadFromManagedTree(item, context);

            // This runs after the base load and replaces the stored IDs. Without a "DeviceIDs"
            // child they stay as they were. Each DeviceID child must carry an ID or the load
            // throws.
            if (item.GetChild("DeviceIDs") != null)
            {
                lock (this.deviceIDs)
                {
                    this.deviceIDs.Clear();

                    foreach (ManagedTreeItem deviceItem in item.GetChild("DeviceIDs").GetChildren("DeviceID"))
                    {
                        if (!deviceItem.hasValue<string>("ID"))
                            throw ItemLoadException.UnableToLoad("ID", "DeviceID");
                        this.deviceIDs.Add(deviceItem.getValue<string>("ID"));
                    }
                }
            }
        }

        public override void saveToManagedTree(ManagedTreeItem item, LumosIOContext context)
        {
            base.saveToManagedTree(item, context);

            // The preset reference is written only when the member resolves. An unresolved preset
            // is saved without one.
            if (this.IsPresetPropertyValue)
            {
                ManagedTreeItem presetItem = new ManagedTreeItem("Preset");
                presetItem.setValue<String>("ID", this.Preset.ID);
                presetItem.setValue<String>("EntryID", this.PresetEntryID);
                presetItem.setValue<EPresetType>("PresetType", this.PresetType);
                item.AddChild(presetItem);
            }

            // The DeviceIDs child is always written, even when the list is empty.
            lock (this.deviceIDs)
            {
                ManagedTreeItem deviceIdsItem = new ManagedTreeItem("DeviceIDs");

                foreach (string deviceID in this.deviceIDs)
                {
                    ManagedTreeItem deviceIdItem = new ManagedTreeItem("DeviceID");
                    deviceIdItem.setValue<String>("ID", deviceID);
                    deviceIdsItem.AddChild(deviceIdItem);
                }
                item.AddChild(deviceIdsItem);
            }
        }

        protected override bool SaveAndLoadDeviceGroup
        {
            // The base persists the group only when the preset does not supply it.
            get { return !this.IsPresetDeviceGroup; }
        }

        protected override bool SaveAndLoadDeviceProperty
        {
            // The property and value are not persisted by the base, because the value comes from
            // the preset member.
            get { return false; }
        }

        protected override bool SaveAndLoadPropertyValue
        {
            get { return false; }
        }

        private bool IsPresetDeviceGroup
        {
            get
            {
                // The member must resolve and the type must be one of the two device-group kinds.
                return this.Preset != null && this.Preset[this.PresetEntryID] != null
                    && (this.PresetType == EPresetType.DEVICE_GROUP_PRESET || this.PresetType == EPresetType.DEVICE_GROUP_AND_PROPERTY_VALUE_PRESET);
            }
        }

        private bool IsPresetPropertyValue
        {
            get
            {
                // Ignores PresetType, so a DEVICE_GROUP_PRESET entry still takes value, fade and
                // delay from the member.
                return this.Preset != null && this.Preset[this.PresetEntryID] != null;
            }
        }

        public override string ToString()
        {
            if (this.Preset != null)
                return "PresetEntry (" + this.PresetType + ", " + this.Preset.Name + ")";
            return "PresetEntry (" + this.PresetType + ")";
        }

        /// <summary>
        /// Used by GUIDeviceProperty when no matching property is found.
        /// </summary>
        private static readonly LumosLIB.Kernel.Log.ILumosLog log = LumosLIB.Kernel.Log.LumosLogger.getInstance(typeof(PresetEntry));
    }
}
