using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;

using LumosLIB.Kernel;
using LumosLIB.Kernel.Log;
using LumosLIB.Kernel.Scene.Fanning;
using LumosLIB.Tools;
using LumosLIB.GUI.Windows.Programmer;

using org.symefen.lumos.Kernel.Devices;
using org.symefen.lumos.Kernel.DeviceProperties;
using org.symefen.lumos.Kernel.DeviceProperties.Base;
using org.symefen.lumos.Kernel.DeviceProperties.SubProperties;
using org.symefen.lumos.Kernel.Exceptions;
using org.symefen.lumos.Kernel.HAL;
using org.symefen.lumos.Kernel.Messaging;
using org.symefen.lumos.Kernel.Messaging.Listener;
using org.symefen.lumos.Kernel.Messaging.Message;
using org.symefen.lumos.Kernel.Messaging.Producer;
using org.symefen.lumos.Kernel.Mixer;
using org.symefen.lumos.Kernel.Mixer.Register;
using org.symefen.lumos.Kernel.Naming;
using org.symefen.lumos.Kernel.Project;
using org.symefen.lumos.Kernel.PropertyType.Converter;
using org.symefen.lumos.Kernel.PropertyValue;
using org.symefen.lumos.Kernel.PropertyValue.Attachable;
using org.symefen.lumos.Kernel.PropertyValue.Attachable.Adapter;
using org.symefen.lumos.Kernel.PropertyValue.Filter;
using org.symefen.lumos.Kernel.Scene;
using org.symefen.lumos.Kernel.Scene.Entry;
using org.symefen.lumos.Kernel.Scene.Entry.Factory;
using org.symefen.lumos.Kernel.Scene.Fade;
using org.symefen.lumos.Kernel.Scene.Fanning;
using org.symefen.lumos.Kernel.Scene.Preset;
using org.symefen.lumos.Kernel.SceneList;
using org.symefen.lumos.Kernel.Settings;
using org.symefen.lumos.Kernel.PropertyType;

namespace org.symefen.lumos.Kernel.GUISession {
    /// <summary>
    /// The programmer of a LumosSession
    /// </summary>
    public sealed class Programmer : AbstractSceneContainer, IMessageProducer, IMessageListener, IMixerUser, IValueSource {
        private static readonly ILumosLog log = LumosLogger.getInstance(typeof (Programmer));
#region EventHandling

        /// <summary>
        /// Event notifying Observers that the current scene has changed
        /// </summary>
        public event LumosMessageEvent SceneChanged;

        /// <summary>
        /// Event notifying Observers that the stored Snapshots have changed
        /// </summary>
        public event LumosMessageEvent SnapshotsChanged;

        /// <summary>
        /// Event notifying Observers that the Output mode has changed
        /// </summary>
        public event LumosMessageEvent OutputModeChanged;

#endregion

        /// <summary>
        /// The session owning this programmer
        /// </summary>
        private readonly ISession session;

        /// <summary>
        /// The Register belonging to the Scene
        /// </summary>
        private IMixerRegister _register;

        /// <summary>
        /// The actual scene that resides within the Scene
        /// </summary>
        private readonly IScene _actualScene;

        /// <summary>
        /// The scene that gets edited. Should be null if not in edit mode
        /// </summary>
        private IScene _editScene;

        /// <summary>
        /// The content source to restore when undoing a clear
        /// </summary>
        private IProgrammerContentSource _undoProgrammerContentSource;

        /// <summary>
        /// The source of the current programmer content
        /// </summary>
        private IProgrammerContentSource _contentSource;

        private readonly ConcurrentDictionary<ISceneEntry, IFadeable> sceneEntryFaders = new ConcurrentDictionary<ISceneEntry, IFadeable>();

        private readonly List<ISceneEntry> defaultSceneEntries = new List<ISceneEntry>();

        /// <summary>
        /// Entrys needed to restore the last cleared scene
        /// </summary>
        private readonly List<ISceneEntry> undoSceneEntries = new List<ISceneEntry>();

        private readonly Dictionary<string, List<ISceneEntry>> programmerSnapshots = new Dictionary<string, List<ISceneEntry>>();

        private readonly Dictionary<string, IPropertyValue> relativeValues = new Dictionary<string, IPropertyValue>();

        private readonly Dictionary<string, IPropertyValue> valuesBackup = new Dictionary<string, IPropertyValue>();

        /// <summary>
        /// Initialises a new instance of the Programmer class
        /// </summary>
        /// <param name="session">the session owning this programmer</param>
        public Programmer(ISession session) : base("Programmer/" + session.Name) {
            this.session = session;

            _actualScene = SceneFactory.CreateScene(null);
            _actualScene.SceneContainer = this;
            OutputMode = EOutputMode.Activated;
            createNewRegister();

            SettingsManager.getInstance().SettingChanged += SettingsManager_SettingChanged;

            MessageManager.getInstance().registerMessageProducer(this);
            MessageManager.getInstance().registerMessageListener(this, "DeviceManager", "SelectedDeviceGroupChanged");
        }

        #region IMessageProducer

        string IMessageProducer.ProducerID {
            get { return ID; }
        }

        #endregion

        #region IValueSource

        string IValueSource.SourceID {
            get { return ID; }
        }

        bool IMixerUser.IsSystemUser {
            get { return false; }
        }

        bool IValueSource.Active {
            get { return !IsDisposed; }
        }

        #endregion

        /// <summary>
        /// The name of this scene
        /// </summary>
        public string Name {
            get { return "Programmer: " + session.Name; }
        }

        /// <summary>
        /// The fully qualified name of this programmer
        /// </summary>
        public override string FQN {
            get { return "/Session/" + session.Name + "/Programmer"; }
        }

        /// <summary>
        /// Gets the programmer Scene
        /// The scene won't be saved as well if you call this with markedAsSaved set to true, you have to call Session.SaveSession() if you want that
        /// </summary>
        /// <param name="markAsSaved">true to mark the content of the scene as saved, false otherwise</param>
        /// <returns>the programmer scene</returns>
        public IScene getProgrammerScene(bool markAsSaved = true) {
            // Unneeded entries are removed before the scene is handed out or marked saved.
            deleteUnneededEntrys();
            if (markAsSaved) {
                foreach (ISceneEntry entry in WorkingScene.SceneEntrys) entry.SavedTag = true;
                OnSceneChanged(new GenericMessage("Scene_MarkAsSaved"));
            }
            return WorkingScene;
        }

        private IScene WorkingScene {
            get { return EditScene ?? _actualScene; }
        }

        /// <summary>
        /// Gets all Entrys of the active Scene
        /// </summary>
        public IList<ISceneEntry> WorkingSceneEntries {
            get { return WorkingScene.SceneEntrys.ToList(); }
        }

        /// <summary>
        /// Returns a list of all snapshot names
        /// </summary>
        public IList<string> Snapshots {
            get {
                lock (programmerSnapshots) {
                    return programmerSnapshots.Keys.OrderBy(c => c).ToList();
                }
            }
        }

        /// <summary>
        /// Gets the scene the GUI is currently editing, null if none
        /// </summary>
        public IScene EditScene {
            get { return _editScene; }
        }

        /// <summary>
        /// Sets a scene which will be edited by the GUI. The scene programmers scene will stay untouched
        /// </summary>
        /// <param name="scene">the scene to edit, use null to unset</param>
        /// <param name="mode">the output mode to set</param>
        /// <param name="source">the source of this content</param>
        public void SetEditScene(IScene scene, EOutputMode mode, IProgrammerContentSource source) {
            SetEditScene(scene, mode, source, true);
        }

        /// <summary>
        /// Sets a scene which will be edited by the GUI. The scene programmers scene will stay untouched
        /// </summary>
        /// <param name="scene">the scene to edit, use null to unset</param>
        /// <param name="mode">the output mode to set</param>
        /// <param name="source">the source of this content</param>
        /// <param name="throwEvent">throw a SceneChangedEvent?</param>
        private void SetEditScene(IScene scene, EOutputMode mode, IProgrammerContentSource source, bool throwEvent) {
            bool changed = _editScene != scene;
            if (scene != null) {
                // The programmer is cleared without undo before edit mode starts. The edited scene
                // then becomes WorkingScene, and every later edit goes to it.
                clear(false, false);
                _editScene = scene;
                _editScene.SceneContainer = this;
                // If the mode did not change, setOutputMode does not replay, so the new scene is
                // played here explicitly.
                if (!setOutputMode(mode)) setOutputModeActions();
                ContentSource = source;
            } else {
                _editScene = null;
                ContentSource = null;
            }

            if (changed && throwEvent) OnSceneChanged(new GenericMessage("SceneChanged_SetEditScene"));
        }

        /// <summary>
        /// Gets the Source of the ProgrammerContent
        /// </summary>
        public IProgrammerContentSource ContentSource {
            get { return _contentSource; }
            private set {
                // The old validity is read before the old source is disposed. Listeners are told
                // only when "update possible" actually changes. The source kept for undo is not
                // disposed, as undoing a clear puts it back.
                bool oldUpdateStatus = _contentSource != null && _contentSource.Valid;
                if (_contentSource != null) {
                    _contentSource.PropertyChanged -= ContentSource_PropertyChanged;
                    if (_contentSource != _undoProgrammerContentSource) _contentSource.Dispose();
                }

                _contentSource = value;

                if (_contentSource != null) {
                    _contentSource.PropertyChanged += ContentSource_PropertyChanged;

                    if (oldUpdateStatus != _contentSource.Valid) OnPropertyChanged(new PropertyChangedEventArgs("ProgrammerSourceUpdatePossible", _contentSource.Valid));
                } else {
                    if (oldUpdateStatus) OnPropertyChanged(new PropertyChangedEventArgs("ProgrammerSourceUpdatePossible", false));
                }
            }
        }

        private void ContentSource_PropertyChanged(object sender, PropertyChangedEventArgs args) {
            if (args.PropertyName == "Valid") OnPropertyChanged(new PropertyChangedEventArgs("ProgrammerSourceUpdatePossible", args.NewValue));
        }

        /// <summary>
        /// Gets if an update of the ProgrammerSource is possible
        /// </summary>
        public bool ProgrammerSourceUpdatePossible {
            get { return ContentSource != null && ContentSource.Valid; }
        }

        /// <summary>
        /// Gets the Output mode currently in place
        /// </summary>
        public EOutputMode OutputMode {
            get { return outputMode; }
            private set {
                if (outputMode != value) {
                    outputMode = value;
                    OnOutputModeChanged();
                }
            }
        }

        /// <summary>
        /// Gets the FilterPredicate for devices and facets
        /// </summary>
        private ProgrammerFilterPredicate FilterPredicate { get; set; }

        /// <summary>
        /// The register of the scene
        /// </summary>
        private IMixerRegister Register {
            get { return _register; }
            set { _register = value; }
        }

        #region Getters and Setters

        /// <summary>
        /// Sets the new value of a selected device property
        /// </summary>
        /// <param name="groupID">the ID of the device group containing the device property</param>
        /// <param name="propID">the ID of the property to set the value of</param>
        /// <param name="value">the new value to set</param>
        /// <param name="relative">indicates wether to modify the value with relative movement</param>
        public IList<ISceneEntry> setPropertyValue(string groupID, string propID, object value, bool relative) {
            IDeviceGroup group = DeviceManager.getInstance().GetDeviceGroupByID(groupID);
            IDeviceProperty prop = DeviceManager.getInstance().GetDevicePropertyFromGroup(groupID, propID);

            if (group != null && prop != null) {
                // Relative or null input starts from a default value instance. The delta is
                // assigned after makeRelativeValue has changed the type.
                IPropertyValue val = value == null || relative ? prop.getValueInstance() : prop.getValueInstance(value);

                List<ISceneEntry> resultingEntries = new List<ISceneEntry>();
                // Relative mode adds a delta to the value each entry had before the relative edit
                // started, not to its current value. Repeated drags therefore do not accumulate.
                if (relative && value != null && val.Type.RelativePossible) {
                    val.Type.makeRelativeValue();
                    val.Value = value;
                    List<string> newDevices = new List<string>();
                    Dictionary<string, ISceneEntry> matchingEntries = new Dictionary<string, ISceneEntry>();
                    // DevicesUnion pairs each device with its subgroup. Devices with no entry on
                    // their own subgroup are collected in newDevices, and existing entries are
                    // deduplicated by ID.
                    foreach (Pair<IDevice, IDeviceGroup> pair in group.DevicesUnion) {
                        ISceneEntry entryForDevice = FindSceneEntry(pair.Right.ID, prop.ID);
                        if (entryForDevice == null) newDevices.Add(pair.Left.ID); else if (!matchingEntries.ContainsKey(entryForDevice.ID)) matchingEntries.Add(entryForDevice.ID, entryForDevice);
                    }

                    foreach (IDevice device in group.Devices) {
                        IDeviceProperty property = device.Properties.FirstOrDefault(c => c.Equals(prop));
                        if (property != null) {
                            ISceneEntry existing = FindSceneEntry(device.ID, property.ID);
                            if (existing == null) {
                                // Remove returns true only once per device, so a device listed in
                                // several subgroups gets at most one new single-device entry here.
                                if (newDevices.Remove(device.ID)) {
                                    //Possible Issue: Device can be in more than one DeviceGroup and more than one Entry could be created via this method
                                    IDeviceGroup newGroup = DeviceManager.getInstance().createSelectedDeviceGroup(new[] {device.ID}, session.Name, false);
                                    resultingEntries.Add(createNewSceneEntry(newGroup, property.getValueInstance(value)));
                                }
                            } else if (!matchingEntries.ContainsKey(existing.ID)) matchingEntries.Add(existing.ID, existing);
                        }
                    }

                    foreach (ISceneEntry entry in matchingEntries.Values) {
                        string compound = entry.DeviceGroup.ID + "#" + entry.DeviceProperty.ID;
                        IPropertyValue sourceVal;
                        // The first relative step on a group#property saves a flat clone of the
                        // absolute value. Later steps apply the new delta to that saved base. For
                        // example, base 50, delta +10, then +15 gives 60, then 65, not 75.
                        if (!valuesBackup.ContainsKey(compound)) valuesBackup[compound] = sourceVal = entry.PropertyValue.flatClone();
                        else sourceVal = valuesBackup[compound];
                        setValueRelative(entry, val.Value, sourceVal.Value);
                        resultingEntries.Add(entry);
                        playSceneEntry(entry);
                    }
                    // Saves the latest delta so later absolute edits and the GUI can re-apply or
                    // show it.
                    updateRelativePropertyValue(groupID, prop, val);
                } else {
                    bool newEntry;
                    resultingEntries.AddRange(setValueOrAddEntry(group, prop, val, out newEntry));

                    IPropertyValue existing = null;
                    // A freshly created entry gets any pending relative delta for this group and
                    // property re-applied on top, through the relative branch. Otherwise the
                    // entries are just played.
                    if (newEntry && (existing = getRelativePropertyValue(groupID, propID, false)) != null) setPropertyValue(groupID, propID, existing.Value, true);
                    else playSceneEntry(resultingEntries.ToArray());
                }

                return resultingEntries;
            } else return null;
        }

        /// <summary>
        /// Sets the new property GroupHandling of an ISceneEntry
        /// </summary>
        /// <param name="groupID">ID of the group of the entry</param>
        /// <param name="propID">ID of the property of the entry</param>
        /// <param name="handling">the group handling to set</param>
        /// <returns></returns>
        public IList<ISceneEntry> setPropertyGroupHandling(string groupID, string propID, EPropertyValueGroupHandling handling) {
            ISceneEntry entry = FindSceneEntry(groupID, propID);
            if (entry != null && entry.PropertyValue.GUIGroupHandling != handling) {
                entry.PropertyValue.GUIGroupHandling = handling;
                WorkingScene.deleteSceneEntrys(entry.ToEnumerable());
                WorkingScene.addSceneEntrys(entry.ToEnumerable());

                entry.SavedTag = false;
                defaultSceneEntries.Remove(entry);
                playSceneEntry(entry);

                List<ISceneEntry> res = new List<ISceneEntry>();
                res.Add(entry);
                return res;
            } else return null;
        }

        /// <summary>
        /// Sets the new property GroupSize for fanning of an ISceneEntry
        /// </summary>
        /// <param name="groupID">ID of the group of the entry</param>
        /// <param name="propID">ID of the property of the entry</param>
        /// <param name="groupSize">the group size to set</param>
        /// <returns></returns>
        public IList<ISceneEntry> setPropertyGroupSize(string groupID, string propID, int groupSize) {
            ISceneEntry entry = FindSceneEntry(groupID, propID);
            if (entry != null && entry.PropertyValue.GUIFanningGroupSize != groupSize) {
                entry.PropertyValue.GUIFanningGroupSize = groupSize;
                WorkingScene.deleteSceneEntrys(entry.ToEnumerable());
                WorkingScene.addSceneEntrys(entry.ToEnumerable());

                entry.SavedTag = false;
                defaultSceneEntries.Remove(entry);
                playSceneEntry(entry);

                List<ISceneEntry> res = new List<ISceneEntry>();
                res.Add(entry);
                return res;
            } else return null;
        }

        /// <summary>
        /// Sets the new PropertyFade of an ISceneEntry
        /// </summary>
        /// <param name="groupID">ID of the group of the entry</param>
        /// <param name="propID">ID of the property of the entry</param>
        /// <param name="fade">the new PropertyFade value</param>
        /// <returns></returns>
        public IList<ISceneEntry> setPropertyFade(string groupID, string propID, NumericFannedValue fade) {
            ISceneEntry entry = FindSceneEntry(groupID, propID);
            if (entry != null && !Equals(entry.GUIFade, fade)) {
                entry.GUIFade = fade;
                entry.SavedTag = false;

                playSceneEntry(entry);
                OnSceneChanged(new SceneEntryChangedMessage(entry.ID, entry.DeviceProperty.ID, entry.DeviceGroup.ID, SceneEntryChangedMessage.EChangeType.FadeChanged));

                List<ISceneEntry> res = new List<ISceneEntry>();
                res.Add(entry);
                return res;
            } else return null;
        }

        /// <summary>
        /// Sets the new PropertyDelay of an ISceneEntry
        /// </summary>
        /// <param name="groupID">ID of the group of the entry</param>
        /// <param name="propID">ID of the property of the entry</param>
        /// <param name="delay">the new PropertyDelay value</param>
        /// <returns></returns>
        public IList<ISceneEntry> setPropertyDelay(string groupID, string propID, NumericFannedValue delay) {
            ISceneEntry entry = FindSceneEntry(groupID, propID);
            if (entry != null && !Equals(entry.GUIDelay, delay)) {
                entry.GUIDelay = delay;
                entry.SavedTag = false;

                playSceneEntry(entry);
                OnSceneChanged(new SceneEntryChangedMessage(entry.ID, entry.DeviceProperty.ID, entry.DeviceGroup.ID, SceneEntryChangedMessage.EChangeType.DelayChanged));

                List<ISceneEntry> res = new List<ISceneEntry>();
                res.Add(entry);
                return res;
            } else return null;
        }

        /// <summary>
        /// Removes the value of a values group and the associated property
        /// </summary>
        /// <param name="groupID">the ID of the group where the property value is defined</param>
        /// <param name="propID">the ID of the property where the value is defined</param>
        /// <returns></returns>
        /// <exception cref="NotRegisteredException">if deviceID or propID are not registered in the
        /// DeviceDataModel</exception>
        public bool deletePropertyValue(string groupID, string propID) {
            ISceneEntry entry = FindSceneEntry(groupID, propID);
            return entry != null && removeSceneEntry(entry);
        }

        /// <summary>
        /// Removes the association between Entry and DeviceGroup and DeviceProperty
        /// </summary>
        /// <param name="groupID">the ID of the group where the property value is defined</param>
        /// <param name="entryID">the ID of the entry</param>
        /// <returns></returns>
        public bool deletePropertyValue(string groupID, string deviceID, string entryID) {
            ISceneEntry entry = FindSceneEntry(entryID);
            if (entry != null) {
                bool res = false;
                if (deviceID == null) {
                    res = removeSceneEntry(entry);
                } else if (entry.DeviceGroup.Temporary) {
                    //remove Devices from temporary SelectedDeviceGroup
                    string[] devicesToKeep = entry.DeviceGroup.DevicesUnion.Where(c => c.Right.ID.Equals(entry.DeviceGroup.ID)).Where(c => !c.Left.ID.Equals(deviceID)).Select(c => c.Left.ID).ToArray();
                    string[] devicesToRemove = entry.DeviceGroup.DevicesUnion.Where(c => !c.Right.ID.Equals(entry.DeviceGroup.ID)).Select(c => c.Right.ID).Distinct().ToArray();
                    // Removing the last direct device removes the whole entry, so no empty group
                    // entry is left.
                    if (devicesToKeep.Length == 0) res = removeSceneEntry(entry); else {
                        ReadOnlyCollection<DevicePropertyID> keep;
                        ReadOnlyCollection<DevicePropertyID> remove;
                        SceneEntryTools.MapSceneEntry(entry, session.Name, devicesToKeep, devicesToRemove, out remove, out keep);

                        IFadeable fader;
                        if (sceneEntryFaders.TryGetValue(entry, out fader)) {
                            Dictionary<DevicePropertyID, long> val = fader.getDevicePropertyIDs();
                            // Removes from the mixer only the values for the removed device
                            // properties. It uses the register tokens the fader recorded for them.
                            foreach (DevicePropertyID devicePropertyID in remove) Register.removePropertyValue(devicePropertyID, fader, val[devicePropertyID]);
                        }

                        OnSceneChanged(new SceneEntryChangedMessage(entry.ID, entry.DeviceProperty.ID, entry.DeviceGroup.ID, SceneEntryChangedMessage.EChangeType.Modified));
                        res = true;
                    }
                }
                return res;
            } else return false;
        }

        /// <summary>
        /// Adds an attachable to the property of an entry in the LumosScene.
        /// </summary>
        /// <param name="groupID">The ID of the group to add the attachable to.</param>
        /// <param name="propID">The ID of the property of the group to add the attachable to.</param>
        /// <param name="attachable">The type of the attachable to add.</param>
        /// <returns>The attachable that was added.</returns>
        public IGUIPropertyAttachable addPropertyAttachable(string groupID, string propID, AttachableMetadata attachable) {
            IPropertyAttachable a = AttachableManager.getInstance().createNewInstance(attachable);
            if (a == null) return null;

            ISceneEntry e = FindSceneEntry(groupID, propID);
            IDeviceSubProperty subProperty = null;

            //handle search By groupID#propName
            if (e == null) {
                subProperty = DeviceManager.getInstance().GetDeviceSubPropertyFromGroup(groupID, propID);
                // The propID may name a subproperty. In that case the entry is looked up on the
                // subproperty's root property.
                if (subProperty != null) e = FindSceneEntry(groupID, subProperty.RootDeviceProperty.ID);
            }

            // An attachable needs a writable entry. If none exists, or the entry is read-only, one
            // is created from the current programmer value or the attachable's default.
            if (e == null || e.PropertyValue.IsReadOnly) {
                object valueToUse = null;
                if (e == null) {
                    IPropertyValue d = subProperty == null ? getPropertyValue(groupID, propID, a.GetType(), null, true) : getPropertyValue(groupID, subProperty.RootDeviceProperty.ID, a.GetType(), subProperty.Name);
                    if (d != null) valueToUse = d.Value;
                } else valueToUse = e.PropertyValue.Value;

                IList<ISceneEntry> res = subProperty == null ? setPropertyValue(groupID, propID, valueToUse, false) : setPropertyValue(groupID, subProperty.RootDeviceProperty.ID, valueToUse, false);
                // An entry created only to carry the attachable is marked default. Removing its
                // last attachable then removes the entry as well.
                if (res != null && res.Count == 1) {
                    e = res[0];
                    defaultSceneEntries.Add(e);
                }
            }

            if (e == null) return null;

            addAttachableToEntry(e, a, (IDevicePropertyBase)subProperty ?? e.DeviceProperty);

            playSceneEntry(e);
            OnSceneChanged(new SceneEntryChangedMessage(e.ID, propID, groupID, SceneEntryChangedMessage.EChangeType.Modified));
            return a;
        }

        /// <summary>
        /// Removes an attachable to a scene entry and fades the property value if necessary.
        /// </summary>
        /// <param name="attachableID">The ID of the attachable to remove.</param>
        /// <returns>True if Attachable could be removed</returns>
        public object deletePropertyAttachable(string attachableID) {
            ISceneEntry parent;
            IPropertyValueFilterAdapter parentAdapter;
            IPropertyAttachable a = FindAttachable(attachableID, out parent, out parentAdapter);

            bool existed = false;
            if (a != null) {
                string compound = parent.DeviceGroup.ID + "#" + parent.DeviceProperty.ID;
                if (parentAdapter == null) {
                    parent.PropertyValue.removeValueFilter((IPropertyValueFilter) a);
                    // The backup used for relative edits must carry the same filters as the live
                    // value. Otherwise getPropertyValue would report a value without them.
                    if (valuesBackup.ContainsKey(compound)) valuesBackup[compound].removeValueFilter((IPropertyValueFilter) a);
                    existed = true;
                } else {
                    existed = parentAdapter.RemoveAdaptable(a);
                    // An empty adapter is itself removed as a filter, from both the live value and
                    // the relative-edit backup.
                    if (existed && !parentAdapter.Any()) {
                        parent.PropertyValue.removeValueFilter(parentAdapter);
                        if (valuesBackup.ContainsKey(compound)) valuesBackup[compound].removeValueFilter(parentAdapter);
                    }
                }
            }

            if (existed) {
                // When the last filter goes, an entry that existed only for attachables is
                // removed. Any other entry is kept and replayed.
                if (!parent.PropertyValue.HasValueFilter && defaultSceneEntries.Remove(parent)) {
                    removeSceneEntry(parent);
                } else {
                    parent.SavedTag = false;
                    playSceneEntry(parent);
                    OnSceneChanged(new SceneEntryChangedMessage(parent.ID, parent.GUIDeviceProperty.ID, parent.GUIDeviceGroup.ID, SceneEntryChangedMessage.EChangeType.Modified));
                }
            }

            return existed;
        }

        /// <summary>
        /// Invokes a preset in this programmer
        /// </summary>
        /// <param name="preset">the preset to invoke</param>
        /// <param name="group">the group to use for the preset entrys, use null to keep the devicegroups as defined in the preset entrys</param>
        /// <param name="type">the type of invocation</param>
        public void invokePreset(IPreset preset, IDeviceGroup group, EPresetType type) {
            if (type == EPresetType.Entry) {
                foreach (ISceneEntry entry in preset.SceneEntrys) invokePresetEntry(entry, group, EPresetType.Entry);
                return;
            }

            if (type == EPresetType.Property) {
                Dictionary<IDeviceProperty, Dictionary<IDevice, int>> index = new Dictionary<IDeviceProperty, Dictionary<IDevice, int>>();
                // Indexes every preset entry for the whole group, per property. Device-specific
                // entries with a higher index then override it per device.
                foreach (int i in preset.ContainsGroup(group)) {
                    IDeviceProperty prop = preset[i].DeviceProperty;
                    index[prop] = group.Devices.ToDictionary(c => c, c => i);
                }

                foreach (IDevice device in group.Devices) {
                    foreach (int i in preset.ContainsDevice(device)) {
                        IDeviceProperty prop = preset[i].DeviceProperty;
                        if (index.ContainsKey(prop)) {
                            // Higher preset index wins per device and property.
                            if (!index[prop].ContainsKey(device) || index[prop][device] < i) index[prop][device] = i;
                        } else {
                            index[prop] = new Dictionary<IDevice, int>();
                            index[prop][device] = i;
                        }
                    }
                }


                foreach (KeyValuePair<IDeviceProperty, Dictionary<IDevice, int>> pair in index) {
                    // If all devices resolve to the same preset entry, it is invoked once on the
                    // whole group. Otherwise a single-device temporary group is created for each
                    // device.
                    if (pair.Value.Values.Same()) {
                        int val = pair.Value.Values.First();
                        invokePresetEntry(preset[val], group, EPresetType.Property);
                    } else {
                        foreach (KeyValuePair<IDevice, int> pair2 in pair.Value) {
                            IDeviceGroup tempGroup = DeviceManager.getInstance().createSelectedDeviceGroup(new[] {pair2.Key.ID}, Session.KERNEL_SESSION_NAME, false);
                            invokePresetEntry(preset[pair2.Value], tempGroup, EPresetType.Property);
                        }
                    }
                }
            } else invokePreset(preset);
        }

        /// <summary>
        /// Invokes a preset in this programmer for a specific device property
        /// </summary>
        /// <param name="preset">the preset to invoke</param>
        /// <param name="group">the group to use for the preset entrys, use null to keep the devicegroups as defined in the preset entrys</param>
        /// <param name="prop"></param>
        /// <param name="type">the type of invocation</param>
        public void invokePreset(IPreset preset, IDeviceGroup group, IDeviceProperty prop, EPresetType type) {
            if (type == EPresetType.Entry) {
                List<int> list = preset.ContainsProperty(prop).ToList();
                // The last matching preset entry for the property wins.
                if (list.Count > 0) invokePresetEntry(preset[list.Max()], group, EPresetType.Entry);
                return;
            }

            if (type == EPresetType.Property) {
                Dictionary<IDevice, int> index = new Dictionary<IDevice, int>();
                List<int> entrys = preset.ContainsGroupAndProperty(group, prop).ToList();
                if (entrys.Count > 0) {
                    int max = entrys.Max();
                    index = group.Devices.ToDictionary(c => c, c => max);
                }

                foreach (IDevice device in group.Devices) {
                    List<int> entrys2 = preset.ContainsDeviceAndProperty(device, prop).ToList();
                    if (entrys2.Count > 0) {
                        int max = entrys2.Max();
                        if (!index.ContainsKey(device) || index[device] < max) index[device] = max;
                    }
                }

                if (index.Count > 0) {
                    if (index.Values.Same()) {
                        int val = index.Values.First();
                        invokePresetEntry(preset[val], group, EPresetType.Property);
                    } else {
                        foreach (KeyValuePair<IDevice, int> pair2 in index) {
                            IDeviceGroup tempGroup = DeviceManager.getInstance().createSelectedDeviceGroup(new[] {pair2.Key.ID}, Session.KERNEL_SESSION_NAME, false);
                            invokePresetEntry(preset[pair2.Value], tempGroup, EPresetType.Property);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Invokes a preset in this programmer
        /// </summary>
        /// <param name="preset">the preset to invoke</param>
        private void invokePreset(IPreset preset) {
            foreach (ISceneEntry sceneEntry in preset.SceneEntrys) invokePresetEntry(sceneEntry);
        }

        /// <summary>
        /// Invokes a preset entry
        /// </summary>
        /// <param name="presetEntry">the preset entry to invoke</param>
        private void invokePresetEntry(ISceneEntry presetEntry) {
            if (presetEntry == null) throw new ArgumentNullException("presetEntry");
            ISceneEntry entry = FindSceneEntry(presetEntry.DeviceGroup.ID, presetEntry.DeviceProperty.ID);
            // The existing entry for the same group and property is removed first. The new one is
            // added only if there was none or the removal worked.
            if (entry == null || removeSceneEntry(entry)) {
                IPresetEntry newEntry = createNewSceneEntryFromPresetEntry(presetEntry, null, null);
                playSceneEntry(newEntry);
            }
        }

        /// <summary>
        /// Invokes a preset entry
        /// </summary>
        /// <param name="presetEntry">the preset entry to invoke</param>
        /// <param name="group">the group to invoke the preset entry for</param>
        /// <param name="type">the type used to invoke</param>
        private void invokePresetEntry(ISceneEntry presetEntry, IDeviceGroup group, EPresetType type) {
            if (presetEntry == null) throw new ArgumentNullException("presetEntry");
            if (group == null) throw new ArgumentNullException("group");
            ISceneEntry entry = FindSceneEntry(group.ID, presetEntry.DeviceProperty.ID);
            if (entry == null || removeSceneEntry(entry)) {
                IPresetEntry newEntry = createNewSceneEntryFromPresetEntry(presetEntry, group, type);
                playSceneEntry(newEntry);
            }
        }

        private void addAttachableToEntry(ISceneEntry entry, IPropertyAttachable a, IDevicePropertyBase destProperty) {
            if (entry == null) throw new ArgumentNullException("entry");
            if (a == null) throw new ArgumentNullException("a");

            string compound = entry.DeviceGroup.ID + "#" + entry.DeviceProperty.ID;
            if (entry.PropertyValue.IsReadOnly) throw new NotSupportedException("PropertyValue of Entry is Readonly!");
            if (a is IPropertyValueFilter) {
                if (destProperty.IsSubProperty) entry.PropertyValue.addValueFilter(a as IPropertyValueFilter, ((IDeviceSubProperty) destProperty).FilterContext); else entry.PropertyValue.addValueFilter(a as IPropertyValueFilter);
                // The same filter is mirrored on the backup for the same reason as in removal.
                if (valuesBackup.ContainsKey(compound)) valuesBackup[compound].addValueFilter(a as IPropertyValueFilter);
            } else {
                // One adapter per kind is reused on an entry. A new one is created only when no
                // existing adapter can take the attachable.
                IPropertyValueFilterAdapter adapter = entry.PropertyValue.ValueFilter.OfType<IPropertyValueFilterAdapter>().FirstOrDefault(c => c.CanAdapt(a, destProperty));
                if (adapter == null) {
                    adapter = AttachableManager.getInstance().getAdapterInstance(a, destProperty);
                    if (adapter != null) {
                        // The manager is trusted to return a matching adapter. A mismatch is
                        // treated as a programming error and throws.
                        if (!adapter.CanAdapt(a, destProperty)) throw new InvalidOperationException("Got an Adapter which can't adapt :-(");
                        entry.PropertyValue.addValueFilter(adapter);
                        if (valuesBackup.ContainsKey(compound)) valuesBackup[compound].addValueFilter(adapter);
                    }
                }
                if (adapter != null) {
                    if (destProperty.IsSubProperty) adapter.AddAdaptable(a, ((IDeviceSubProperty) destProperty).FilterContext); else adapter.AddAdaptable(a);
                }
            }
        }

        /// <summary>
        /// Helperfunction which sets the value of a scene entry, creates if not existing
        /// </summary>
        /// <param name="group">the group to use</param>
        /// <param name="prop">thge property to use</param>
        /// <param name="value">the data to set</param>
        /// <param name="newEntry">indicates that a new entry was generated</param>
        /// <returns>a list of created™ entrys</returns>
        private List<ISceneEntry> setValueOrAddEntry(IDeviceGroup group, IDeviceProperty prop, IPropertyValue value, out bool newEntry) {
            List<ISceneEntry> createdEntrys = new List<ISceneEntry>();

            ISceneEntry entry = FindSceneEntry(group.ID, prop.ID);
            newEntry = entry == null;

            if (entry != null) {
                // Preset entries are never edited in place. They are replaced by a plain entry
                // holding the new value.
                if (entry is IPresetEntry) {
                    removeSceneEntry(entry);
                    entry = null;
                } else {
                    setValue(entry, value, true);
                    newEntry = false;
                }
            }


            if (entry == null) {
                entry = createNewSceneEntry(group, value);
                newEntry = true;
            }

            // The list holds no entries at this point, so sorting does nothing. The single entry
            // ends up at position 0.
            createdEntrys.Sort((e, f) => e.EntryIndex.CompareTo(f.EntryIndex));
            createdEntrys.Insert(0, entry);

            return createdEntrys;
        }

        private void setValue(ISceneEntry entry, IPropertyValue value, bool setFirst) {
            entry.PropertyValue.Value = value.Value;
            if (setFirst) {
                // set entry first priority
                WorkingScene.moveSceneEntry(entry, -1);
            }

            entry.SavedTag = false;
            defaultSceneEntries.Remove(entry);
            OnSceneChanged(new SceneEntryChangedMessage(entry.ID, entry.DeviceProperty.ID, entry.DeviceGroup.ID, SceneEntryChangedMessage.EChangeType.Modified));
        }

        private void setValueRelative(ISceneEntry entry, object value, object sourceValue) {
            bool changed = false;

            // The delta must reduce to a single value. A fanned delta with more than one value
            // sets className to null, and the entry is left unchanged.
            object className = value;
            object destClassName = sourceValue ?? entry.PropertyValue.Value;

            if (className is IFannedValue) {
                if (((IFannedValue) className).ValuesCount == 1) className = ((IFannedValue) className).ToObjectArray().Single(); else className = null;
            }

            if (className != null) {
                IFannedValue res = FannedValueManager.getInstance().convertToValueInstance(destClassName);
                IPropertyTypeConverter converter = ConverterManager.getInstance().getDefaultConverterInstance(className.GetType());

                if (converter != null) {
                    TypeConverterContext doubleVector = converter.convertToDoubleVector(className);
                    // Each fanned part of the base is turned into a double vector, and the delta
                    // is added component by component up to the shorter length. For example, base
                    // (10,20) plus delta (5) gives (15,20).
                    IEnumerable<TypeConverterContext> fanTransformer = res.ToObjectArray().Select(d => converter.convertToDoubleVector(d));

                    List<object> newParams = new List<object>();

                    foreach (TypeConverterContext transformer in fanTransformer) {
                        for (int i = 0; i < doubleVector.Value.Length && i < transformer.Value.Length; i++) transformer.Value[i] = transformer.Value[i] + doubleVector.Value[i];
                        newParams.Add(converter.convertFromDoubleVector(transformer));
                    }

                    // The base's first fanning operator is kept. Each result is trimmed to the
                    // property type's range, so an overflow is clamped rather than stored.
                    res = FannedValueManager.getInstance().getValueInstance(res.Operators[0], newParams.Select(d => entry.PropertyValue.Type.TrimValue(d)).ToArray());

                    entry.PropertyValue.Value = res;
                    changed = true;
                }
            }

            if (changed) {
                entry.SavedTag = false;
                defaultSceneEntries.Remove(entry);
                OnSceneChanged(new SceneEntryChangedMessage(entry.ID, entry.DeviceProperty.ID, entry.DeviceGroup.ID, SceneEntryChangedMessage.EChangeType.Modified));
            }
        }

        private IPresetEntry createNewSceneEntryFromPresetEntry(ISceneEntry presetEntry, IDeviceGroup group, EPresetType? type) {
            IPresetEntry e = SceneEntryTools.CreateFromSceneEntry(presetEntry);
            if (group != null) e.DeviceGroup = group;
            if (type.HasValue) e.PresetType = type.Value;
            addSceneEntry(e);
            OnSceneChanged(new SceneEntryChangedMessage(e.ID, e.DeviceProperty.ID, e.DeviceGroup.ID, SceneEntryChangedMessage.EChangeType.Modified));
            return e;
        }

        private ISceneEntry createNewSceneEntry(IDeviceGroup group, IPropertyValue value) {
            ISceneEntry entry = SceneEntryFactory.CreateSceneEntry();
            entry.DeviceGroup = group;
            entry.PropertyValue = value;

            addSceneEntry(entry);
            OnSceneChanged(new SceneEntryChangedMessage(entry.ID, value.Property.ID, group.ID, SceneEntryChangedMessage.EChangeType.Modified));
            return entry;
        }

        /// <summary>
        /// Returns an enumerable over all properties and their values of this programmer for a certain devicegroup
        /// </summary>
        /// <param name="groupID">the ID of the devicegroup</param>
        /// <returns>an enumerator over all properties and their values</returns>
        public IEnumerable<IPropertyValue> getPropertyValues(string groupID) {
            IDeviceGroup g = DeviceManager.getInstance().GetDeviceGroupByID(groupID);
            if (g != null) {
                return g.PropertiesUnion.SelectMany(c => getPropertyValues(g, c));
            } else return Enumerable.Empty<IPropertyValue>();
        }

        private IEnumerable<IPropertyValue> getPropertyValues(IDeviceGroup g, IDevicePropertyBase prop) {
            string key = g.ID + "#" + prop.ID;
            // The pre-edit backup takes precedence over the live value while a relative edit is
            // active. Subproperties are then listed recursively.
            if (valuesBackup.ContainsKey(key)) yield return valuesBackup[key];
            else {
                IPropertyValue val = null;
                if (FindGroupPropertyValue(g.ID, prop.ID, out val)) yield return val;
            }

            foreach (IPropertyValue d in prop.SubProperties.SelectMany(c => getPropertyValues(g, c))) yield return d;
        }

        /// <summary>
        /// Gets the value of property from the programmer
        /// This can be used to alter the value of complex output without creating actions
        /// </summary>
        /// <param name="groupID">the group the property belongs to</param>
        /// <param name="propID">the ID of the property to get the value of</param>
        /// <param name="forAttachable">the type of IPropertyAttachable the property value is to be used with</param>
        /// <param name="forSub">The name of SubProperty to save default Value in</param>
        /// <param name="returnNewValue">indicates wether to return a newly created property instance if no Value set</param>
        /// <returns>The current value of the property, or null</returns>
        public IPropertyValue getPropertyValue(string groupID, string propID, Type forAttachable = null, string forSub = null, bool returnNewValue = true) {
            IPropertyValue data = getBackupValue(groupID, propID);
            if (data != null) return data;

            if (FindGroupPropertyValue(groupID, propID, out data)) return data;

            if (!returnNewValue) return null;

            IDeviceProperty prop = DeviceManager.getInstance().GetDevicePropertyFromGroup(groupID, propID);
            if (prop == null) {
                IDeviceSubProperty subProperty = DeviceManager.getInstance().GetDeviceSubPropertyFromGroup(groupID, propID);
                if (subProperty == null) return null;
                prop = subProperty.RootDeviceProperty;
            }

            if (forAttachable != null) {
                object val = AttachableManager.getInstance().getAttachableDefaultValue(forAttachable, prop.GetUnwrappedType(), forSub);
                if (val != null) return prop.getValueInstance(val);
            }

            return prop.getValueInstance();
        }

        /// <summary>
        /// Gets the backup value of an property
        /// </summary>
        /// <param name="groupID">the group the property belongs to</param>
        /// <param name="propID">the ID of the property to get the value of</param>
        private IPropertyValue getBackupValue(string groupID, string propID) {
            string compound = groupID + "#" + propID;
            if (valuesBackup.ContainsKey(compound)) return valuesBackup[compound];
            return null;
        }

        /// <summary>
        /// Returns an instance containing the relative properties if a relative was created
        /// </summary>
        /// <param name="groupID">the group the property belongs to</param>
        /// <param name="propID">the ID of the property of the requested value</param>
        /// <returns></returns>
        public IPropertyValue getRelativePropertyValue(string groupID, string propID) {
            return getRelativePropertyValue(groupID, propID, true);
        }

        private IPropertyValue getRelativePropertyValue(string groupID, string propID, bool create) {
            string compound = groupID + "#" + propID;
            // A non-short-circuit & is used. create only decides whether a missing value is built,
            // and only for properties that allow relative values.
            if (!relativeValues.ContainsKey(compound) & create) {
                IDeviceProperty prop = DeviceManager.getInstance().GetDevicePropertyFromGroup(groupID, propID);
                if (prop != null) createRelativePropertyValue(groupID, prop);
            }

            if (relativeValues.ContainsKey(compound)) return relativeValues[compound];
            return null;
        }

        private void createRelativePropertyValue(string groupID, IDeviceProperty prop) {
            string compound = groupID + "#" + prop.ID;
            if (!relativeValues.ContainsKey(compound)) {
                IPropertyValue initValue = prop.getValueInstance();
                if (initValue.Type.RelativePossible) {
                    initValue.Type.makeRelativeValue();
                    relativeValues[compound] = initValue;
                }
            }
        }

        private void updateRelativePropertyValue(string groupID, IDeviceProperty prop, IPropertyValue value) {
            updateRelativePropertyValue(groupID, prop, value, true, true);
        }

        private void updateRelativePropertyValue(string groupID, IDeviceProperty prop, IPropertyValue value, bool updateParent, bool updateChildren) {
            string compound = groupID + "#" + prop.ID;
            relativeValues[compound] = value;
        }

        /// <summary>
        /// Returns the GUItate of the IPropertyValueList in this programmer
        /// </summary>
        /// <returns>the list of IPropertyValueList in this programmer</returns>
        public IList<AttachableState> getAttachableState(params string[] includeDeviceIds) {
            List<AttachableState> lst = new List<AttachableState>();
            ReadOnlyCollection<ISceneEntry> sc = WorkingScene.SceneEntrys;
            for (int i = sc.Count - 1; i >= 0; i--) {
                ISceneEntry e = sc[i];
                if (!e.PropertyValue.HasValueFilter) continue;

                if (includeDeviceIds.NotEmpty()) {
                    // Only entries whose group contains every requested device are reported.
                    string[] ids = includeDeviceIds.Intersect(e.DeviceGroup.Devices.Select(c => c.ID)).ToArray();
                    if (ids.Length != includeDeviceIds.Length) continue;
                }

                foreach (IDeviceSubProperty sub in e.DeviceProperty.SubProperties.Traverse(c => c.SubProperties)) {
                    if (e.PropertyValue.GUIValueAttachables.Any(c => c.AttachedToSubProperty == sub.Name)) {
                        List<string> property = new List<string>();
                        for (IDeviceSubProperty s = sub; s != null; s = s.ParentDeviceProperty as IDeviceSubProperty) property.Add(s.ID);
                        property.Add(e.DeviceProperty.ID);
                        lst.Add(new AttachableState(property.ToArray(), e.DeviceGroup.ID));
                    }
                }

                if (e.PropertyValue.GUIValueAttachables.Any(c => c.AttachedToSubProperty == null)) lst.Add(new AttachableState(new[] {e.DeviceProperty.ID}, e.DeviceGroup.ID));
            }
            return lst;
        }

        /// <summary>
        /// Sets a parameter of an IPropertyAttachable
        /// </summary>
        /// <param name="parameter">the parameter to set</param>
        /// <param name="value">the new value of the parameter</param>
        /// <returns>true if the setting of the parameter was successful, false otherwise</returns>
        public bool setAttachableParameter(AttachableParameter parameter, object value) {
            IPropertyAttachable a = FindAttachable(parameter.AttachableID);
            if (a != null) return a.setParameter(parameter, value);
            log.Debug("Unable to set Parameter {0} of Attachable {1} to Value {2}", parameter.Name, parameter.AttachableID, value);
            return false;
        }

        /// <summary>
        /// Gets the value of an IPropertyAttachable parameter
        /// </summary>
        /// <param name="parameter">the parameter you want to get the value of</param>
        /// <returns>the value of the parameter or null if an invalid parameter was given</returns>
        public object getAttachableParameter(AttachableParameter parameter) {
            IPropertyAttachable a = FindAttachable(parameter.AttachableID);
            if (a != null) return a.getParameter(parameter);
            log.Debug("Unable to get Parameter {0} of Attachable {1}", parameter.Name, parameter.AttachableID);
            return null;
        }

        /// <summary>
        /// Gets the PropertyFade of an ISceneEntry, null if entry doesn't exist
        /// </summary>
        /// <param name="groupID">ID of the group of the entry</param>
        /// <param name="propID">ID of the property of the entry</param>
        /// <returns></returns>
        public NumericFannedValue getPropertyFade(string groupID, string propID) {
            ISceneEntry entry = FindSceneEntry(groupID, propID);
            if (entry != null) return entry.GUIFade; 
            return null;
        }

        /// <summary>
        /// Gets the PropertyDelay of an ISceneEntry, null if entry doesn't exist
        /// </summary>
        /// <param name="groupID">ID of the group of the entry</param>
        /// <param name="propID">ID of the property of the entry</param>
        /// <returns></returns>
        public NumericFannedValue getPropertyDelay(string groupID, string propID) {
            ISceneEntry entry = FindSceneEntry(groupID, propID);
            if (entry != null) return entry.GUIDelay;
            return null;
        }

        /// <summary>
        /// Gets the state of the programmer scene
        /// </summary>
        /// <param name="viewMode">the mode the states will be used in</param>
        /// <returns></returns>
        public IList<GroupState> getProgrammerState(EViewMode viewMode) {
            return WorkingScene.SceneEntrys.GenerateStates(viewMode);
        }

        private IPropertyAttachable FindAttachable(string attachableID) {
            ISceneEntry parent;
            IPropertyValueFilterAdapter parentAdapter;
            return FindAttachable(attachableID, out parent, out parentAdapter);
        }

        private IPropertyAttachable FindAttachable(string attachableID, out ISceneEntry parentSceneEntry, out IPropertyValueFilterAdapter parentAdapter) {
            ReadOnlyCollection<ISceneEntry> lst = WorkingScene.SceneEntrys;
            for (int i = lst.Count - 1; i >= 0; i--) {
                parentSceneEntry = lst[i];
                parentAdapter = null;
                foreach (IPropertyValueFilter filter in parentSceneEntry.PropertyValue.ValueFilter) {
                    // Direct filters are matched by ID. Adapters are searched inside.
                    // parentAdapter stays null for a direct match.
                    if (filter.ID.Equals(attachableID)) {
                        parentAdapter = null;
                        return filter;
                    }
                    if (filter is IPropertyValueFilterAdapter) {
                        parentAdapter = filter as IPropertyValueFilterAdapter;
                        IPropertyAttachable a = parentAdapter.SingleOrDefault(c => c.ID.Equals(attachableID));
                        if (a != null) {
                            return a;
                        }
                    }
                }
            }

            parentSceneEntry = null;
            parentAdapter = null;
            return null;
        }

        /// <summary>
        /// Finds the SceneEntry for a specific Group and Property in this programmer
        /// </summary>
        /// <param name="groupID">the ID of the group to look for</param>
        /// <param name="propID">the ID of the property of the group to look for</param>
        /// <returns></returns>
        private ISceneEntry FindSceneEntry(string groupID, string propID) {
            ReadOnlyCollection<ISceneEntry> lst = WorkingScene.SceneEntrys;
            for (int i = lst.Count - 1; i >= 0; i--) {
                ISceneEntry se = lst[i];
                if (se.DeviceGroup.ID.Equals(groupID) && se.DeviceProperty.ID.Equals(propID)) {
                    return se;
                }
            }
            return null;
        }

        /// <summary>
        /// Finds the SceneEntry for a specific ID in this programmer
        /// </summary>
        /// <param name="entryID">the ID of the entry to look for</param>
        /// <returns></returns>
        private ISceneEntry FindSceneEntry(string entryID) {
            ReadOnlyCollection<ISceneEntry> lst = WorkingScene.SceneEntrys;
            for (int i = lst.Count - 1; i >= 0; i--) {
                ISceneEntry se = lst[i];
                if (se.ID.Equals(entryID)) {
                    return se;
                }
            }
            return null;
        }

        /// <summary>
        /// Finds the value represented by a group-property pair in this programmer
        /// </summary>
        /// <param name="groupID">the ID of the group of the pair</param>
        /// <param name="propID">the ID of the property of the pair</param>
        /// <param name="val">the value of the pair in this programmer, null if not found</param>
        private bool FindGroupPropertyValue(string groupID, string propID, out IPropertyValue val) {
            IDeviceGroup group = DeviceManager.getInstance().GetDeviceGroupByID(groupID);
            IDeviceProperty prop = DeviceManager.getInstance().GetDevicePropertyFromGroup(groupID, propID);
            if (prop == null || group == null) {
                val = null;
                return false;
            }


            bool sawGroup = false;
            int sawGroupIndex = -1;

            ReadOnlyCollection<ISceneEntry> lst = WorkingScene.SceneEntrys;
            if (lst.Count == 0) {
                val = null;
                return false;
            }

            HashSet<string> devicesUsed = group.Devices.Select(c => c.ID).ToHashSet();
            bool PossibleWinner = true;
            IPropertyValue possibleWinnerValue = null;
            int matchingIndex = -1;

            // Walks entries from the end, so the first match found is the one with the highest
            // index, the one that wins. An entry on the same group and property returns at once
            // only if nothing newer touched an overlapping device, or if it is the very last
            // entry.
            for (int i = lst.Count - 1; i >= 0; i--) {
                ISceneEntry sceneEntry = lst[i];
                if (sceneEntry.DeviceProperty.Equals(prop)) {
                    if (sceneEntry.DeviceGroup.ID.Equals(groupID)) {
                        // PossibleWinner is true only on the first pass, for the last entry in the
                        // list. Any other exact match is kept as a candidate and checked against
                        // the fanned and per-device results below.
                        if (!sawGroup | PossibleWinner) {
                            val = sceneEntry.PropertyValue;
                            return true;
                        }

                        possibleWinnerValue = sceneEntry.PropertyValue;
                        matchingIndex = i;
                    } else {
                        // Tracks the highest index of a newer entry on another group that shares
                        // at least one device. That entry may override part of this group's
                        // output.
                        if (i > sawGroupIndex) {
                            if (sceneEntry.DeviceGroup.Devices.Select(c => c.ID).Any(c => devicesUsed.Contains(c))) {
                                sawGroup = true;
                                sawGroupIndex = i;
                            }
                        }
                    }
                } else {
                    // Parent or child properties set on overlapping devices also raise
                    // sawGroupIndex. A partial value set there can shadow this property too.
                    if (sawGroup && i > sawGroupIndex && (IsParentOf(prop, sceneEntry.DeviceProperty) || IsSubOf(prop, sceneEntry.DeviceProperty))) {
                        if (sceneEntry.DeviceGroup.Devices.Select(c => c.ID).Any(c => devicesUsed.Contains(c))) {
                            sawGroupIndex = i;
                        }
                    }
                }


                // Once an overlap and a candidate value are both known, older entries cannot
                // change the result, so the scan stops early.
                if (sawGroup && possibleWinnerValue != null) break;
                // Cleared after the first pass so that only the very last entry counts as an
                // unconditional winner.
                PossibleWinner = false;
            }

            Pair<int, IPropertyValue> propValue = FindDeviceFannedPropertyValue(group, prop, true, true);
            // A single entry that covers exactly this group's devices, at or after the newest
            // overlap, decides the value. The candidate's settings are kept, and its value is
            // replaced only when that entry is a different one.
            if (propValue != null && propValue.Left >= sawGroupIndex) {
                val = possibleWinnerValue != null ? possibleWinnerValue.flatClone() : prop.getValueInstance();
                // The clone may come back wrapped read-only. The inner member is used so that
                // Value can be assigned.
                if (val.IsReadOnly) val = ((PropertyValueReadOnlyWrapper) val).Member;
                if (possibleWinnerValue == null || matchingIndex != propValue.Left) val.Value = propValue.Right.Value;
                return true;
            }

            Dictionary<string, Pair<int, IPropertyValue>> devPropValue = FindDevicePropertyValues(group, prop, true, true);
            if (devPropValue.Count == 0) {
                val = null;
                return false;
            }

            // A device with a null resolved value makes the group value undefined. This returns
            // true with a null val, meaning "present but mixed", which is not the same as false
            // for "not set at all".
            if (devPropValue.Any(c => c.Value.Right == null)) {
                val = null;
                return true;
            }

            IEnumerable<object> valueObjects = devPropValue.Values.Select(c => c.Right.Value);
            IEnumerable<int> additionalIndexes = devPropValue.Values.Select(c => c.Left);

            bool matched = false;
            bool valueAndIndexesAreTheSame = false;
            // Differing per-device values still count as one value only if every device was
            // resolved from the candidate entry itself. For example, indexes {4,4,4} with
            // matchingIndex 4 match, but {4,2,4} return a null val.
            if (!valueObjects.Same()) {
                matched = additionalIndexes.All(c => c == matchingIndex);
                valueAndIndexesAreTheSame = matched;
            } else valueAndIndexesAreTheSame = true;

            if (valueAndIndexesAreTheSame) {
                val = possibleWinnerValue != null ? possibleWinnerValue.flatClone() : prop.getValueInstance();
                if (val.IsReadOnly) val = ((PropertyValueReadOnlyWrapper) val).Member;
                if (possibleWinnerValue == null || !matched) val.Value = valueObjects.First();
                return true;
            }

            // The devices hold different values from different entries, so no single group value
            // exists. The true return marks the property as set.
            val = null;
            return true;
        }

        private bool IsParentOf(IDeviceProperty prop, IDevicePropertyBase check) {
            if (!check.IsSubProperty) return false;
            IDeviceSubProperty subProp = (IDeviceSubProperty) check;
            IDevicePropertyBase parent = subProp.ParentDeviceProperty;
            if (parent.Equals(prop)) return true;
            return IsParentOf(prop, parent);
        }

        private bool IsSubOf(IDeviceProperty prop, IDeviceProperty check) {
            // True when prop is a subproperty of check, at any depth.
            return IsParentOf(check, prop);
        }

        private Pair<int, IPropertyValue> FindDeviceFannedPropertyValue(IDeviceGroup group, IDeviceProperty groupProperty, bool getByParentProperty, bool getBySubProperties) {
            HashSet<string> devices = group.Devices.Select(c => c.ID).ToHashSet();
            Pair<int, IPropertyValue> candidate = null;
            ReadOnlyCollection<ISceneEntry> lst = WorkingScene.SceneEntrys;
            // Stops at the newest entry on this property whose fanned output covers exactly the
            // group's device set. Entries that cover a subset or superset are skipped.
            for (int i = lst.Count - 1; i >= 0 && candidate == null; i--) {
                ISceneEntry e = lst[i];
                if (e.DeviceProperty.Equals(groupProperty)) {
                    Dictionary<DevicePropertyID, IPropertyValue> val = null;

                    IPropertyValue realVal = e.PropertyValue;
                    // While a relative edit is in progress, the backup holds the pre-edit absolute
                    // value. Fanning is evaluated on a copy so the live entry stays untouched.
                    IPropertyValue backup = getBackupValue(group.ID, groupProperty.ID);
                    if (backup != null) {
                        ISceneEntry copy = e.copy();
                        copy.PropertyValue = realVal = backup;
                        // Timestamp 0 gives the static fanned values without any fade progression.
                        val = copy.getFannedPropertyValue(new RealtimeTimestamp(0), false);
                    } else val = e.getFannedPropertyValue(new RealtimeTimestamp(0), false);

                    if (devices.Count == val.Count && devices.SetEquals(val.Keys.Select(c => c.DeviceID))) {
                        candidate = Pair.Create(i, realVal);
                    }
                }
            }
            return candidate;
        }

        private Dictionary<string, Pair<int, IPropertyValue>> FindDevicePropertyValues(IDeviceGroup group, IDeviceProperty groupProperty, bool getByParentProperty, bool getBySubProperties) {
            HashSet<string> devices = group.Devices.Select(c => c.ID).ToHashSet();
            Dictionary<string, Pair<int, IPropertyValue>> d = new Dictionary<string, Pair<int, IPropertyValue>>();
            ReadOnlyCollection<ISceneEntry> lst = WorkingScene.SceneEntrys;
            // Each device takes its value from the newest entry that covers it. Devices are
            // removed once resolved, and the loop ends when every device is found.
            for (int i = lst.Count - 1; i >= 0 && devices.Count > 0; i--) {
                ISceneEntry e = lst[i];
                if (e.DeviceProperty.Equals(groupProperty)) {
                    Dictionary<DevicePropertyID, IPropertyValue> val = null;
                    IPropertyValue backup = getBackupValue(group.ID, groupProperty.ID);
                    if (backup != null) {
                        ISceneEntry copy = e.copy();
                        copy.PropertyValue = backup;
                        val = copy.getFannedPropertyValue(new RealtimeTimestamp(0), false);
                    } else val = e.getFannedPropertyValue(new RealtimeTimestamp(0), false);

                    foreach (KeyValuePair<DevicePropertyID, IPropertyValue> pair2 in val.Where(c => devices.Contains(c.Key.DeviceID))) {
                        d[pair2.Key.DeviceID] = Pair.Create(i, pair2.Value);
                        devices.Remove(pair2.Key.DeviceID);
                    }
                }
            }
            return d;
        }

        private void playSceneEntry(params ISceneEntry[] entrys) {
            // The default timestamp applies to all interactive edits.
            playSceneEntry(entrys, new HALTimestamp(100));
        }

        private void playSceneEntry(ISceneEntry[] entrys, HALTimestamp ts) {
            // Nothing reaches the mixer while output is Deactivated. Entries are still stored and
            // are replayed when output is turned back on.
            if (entrys == null || entrys.Length == 0 || OutputMode == EOutputMode.Deactivated) return;
            // set actual Time in nanoseconds to timestamp
            Register.Timestamp = SYMEFENMixer.getNewRegisterTimestamp(Register);

            foreach (ISceneEntry e in entrys.NotNull()) {
                ISceneEntry entry = e;
                if (OutputMode == EOutputMode.Filtering && FilterPredicate != null) {
                    // When filtering, temporary groups are narrowed to the devices the predicate
                    // allows, on a copy of the entry, so the stored entry keeps all its devices. A
                    // null group means nothing passes, and the entry is skipped.
                    if (e.DeviceGroup.Temporary) {
                        IDeviceGroup newGroup = SceneEntryTools.CreateMatchingDeviceGroup(FilterPredicate, e.DeviceGroup, e.DeviceProperty.ID);
                        if (newGroup == null) continue;
                        if (newGroup.ID != e.DeviceGroup.ID) {
                            entry = e.copy();
                            entry.EntryContainer = e.EntryContainer;
                            SceneEntryTools.MapSceneEntry(entry, newGroup);
                        }
                    } else if (!FilterPredicate.IsGroupIncluded(e.DeviceGroup.ID) || !FilterPredicate.IsPropertyIncluded(e.DeviceProperty.ID)) continue;
                }
                // Faders are keyed by the stored entry, not the filtered copy, so removeSceneEntry
                // can find and withdraw them.
                IFadeable p = sceneEntryFaders.GetOrAdd(e, a => new AutoFadeDecorator());
                Dictionary<DevicePropertyID, IOutputValue> values = new Dictionary<DevicePropertyID, IOutputValue>();

                IEntryContainer container = entry.EntryContainer;
                OutputValuesContext ctx = new OutputValuesContext(container.Fade, container.FadeDown, container.Delay, container.DelayDown, SceneListTimestamp);
                entry.insertOutputValues(values, ts, ctx);
                p.setIOutputValues(values);
                p.SceneFadeTime = entry.getSumTime(false);
                Register.pushProcessableValue(p);
            }
        }

        #endregion

        /// <summary>
        /// The snapshot management
        /// </summary>
        #region snapshotmanagement

        /// <summary>
        /// Adds entries to this scene
        /// Expensive operation
        /// </summary>
        /// <param name="entries">the entries to add</param>
        private bool addSceneEntry(params ISceneEntry[] entries) {
            if (entries.NotEmpty()) {
                WorkingScene.addSceneEntrys(entries.NotNull());
                return true;
            }
            return false;
        }

        /// <summary>
        /// removes an entry from this scene
        /// </summary>
        /// <param name="entry">the entry to remove</param>
        private bool removeSceneEntry(ISceneEntry entry) {
            if (WorkingScene.deleteSceneEntrys(entry.ToEnumerable())) {
                defaultSceneEntries.Remove(entry);
                IFadeable p;
                if (sceneEntryFaders.TryRemove(entry, out p)) {
                    Register.removeProcessableValue(p);
                }
                OnSceneChanged(new SceneEntryChangedMessage(entry.ID, entry.DeviceProperty.ID, entry.DeviceGroup.ID, SceneEntryChangedMessage.EChangeType.Removed));
                return true;
            }
            return false;
        }

        private void deleteUnneededEntrys() {
            ReadOnlyCollection<ISceneEntry> lst = WorkingScene.SceneEntrys;
            HashSet<DevicePropertyID> set = new HashSet<DevicePropertyID>();
            for (int i = lst.Count - 1; i >= 0; i--) {
                ISceneEntry entry = lst[i];
                // Scans from the newest entry down. An entry whose device properties are all
                // already claimed by newer entries has no effect on output and is dropped.
                if (!entry.CanInsertOutputValues(set)) {
                    log.Debug("Removing unneeded Entry: DeviceProperty {0}, Value {1}, DevicePropertyID {2}", entry.DeviceProperty, entry.PropertyValue, entry.DeviceProperty.ID);
                    removeSceneEntry(entry);
                }
            }
        }


        /// <summary>
        /// Clears the Session
        /// </summary>
        /// <returns>the cleared sceneEntrys</returns>
        public IEnumerable<ISceneEntry> clear() {
            return clear(true, true);
        }

        /// <summary>
        /// Clears the scene
        /// </summary>
        /// <param name="writeUndo">true to write undo information</param>
        /// <param name="throwEvent">true if the event should be thrown</param>
        /// <returns>the cleared sceneEntrys</returns>
        private IEnumerable<ISceneEntry> clear(bool writeUndo, bool throwEvent) {
            // A new register drops every value the programmer has pushed to the mixer before the
            // entries are cleared.
            createNewRegister();
            List<ISceneEntry> lst = WorkingScene.SceneEntrys.ToList();
            // The current content source is kept for undo, so SetEditScene below does not dispose
            // it; the source it replaces is disposed. The if leaves an earlier saved source in place
            // when none is active.
            if (ContentSource != null && ContentSource != _undoProgrammerContentSource) {
                _undoProgrammerContentSource?.Dispose();
                _undoProgrammerContentSource = ContentSource;
            }
            // Leaves edit mode first, so the clear below hits the programmer's own scene rather
            // than the edited one.
            SetEditScene(null, OutputMode, null, false);

            WorkingScene.clearSceneEntrys();
            sceneEntryFaders.Clear();
            defaultSceneEntries.Clear();
            relativeValues.Clear();
            // Relative deltas and their bases belong to the cleared entries and would be wrong
            // afterwards.
            valuesBackup.Clear();

            if (throwEvent) OnSceneChanged(new GenericMessage("SceneChanged_Clear"));

            // An empty clear keeps the previous undo set, so undoing still restores the last real
            // content.
            if (writeUndo && lst.Count > 0) {
                undoSceneEntries.Clear();
                undoSceneEntries.AddRange(lst);
            }
            return lst.AsReadOnly();
        }

        public IEnumerable<ISceneEntry> clearSelective(string groupId, string propId) {
            List<ISceneEntry> lst = new List<ISceneEntry>();
            if (propId == null) {
                List<ISceneEntry> lst2 = WorkingScene.SceneEntrys.Where(c => c.DeviceGroup.ID == groupId).ToList();
                foreach (ISceneEntry entry in lst2) {
                    if (removeSceneEntry(entry)) lst.Add(entry);
                }
            } else {
                ISceneEntry entry = FindSceneEntry(groupId, propId);
                if (entry != null && removeSceneEntry(entry)) lst.Add(entry);
            }

            if (lst.Count > 0) {
                undoSceneEntries.Clear();
                undoSceneEntries.AddRange(lst);
            }
            return lst;
        }

        #region Undo

        /// <summary>
        /// Undoes the last clear
        /// </summary>
        /// <returns>the restored sceneEntrys</returns>
        public IEnumerable<ISceneEntry> undoClear() {
            if (undoSceneEntries.Count > 0) {
                // Clears without writing undo, so the restored set stays available for a later
                // undo.
                clear(false, false);
                ISceneEntry[] tmp = undoSceneEntries.ToArray();
                addSceneEntry(tmp);
                playSceneEntry(tmp);
                ContentSource = _undoProgrammerContentSource;
                OnSceneChanged(new GenericMessage("SceneChanged_UndoClear"));
                return undoSceneEntries.AsReadOnly();
            }
            return null;
        }

        #endregion

        #region Snapshot

        /// <summary>
        /// Loads a snapshot, clears the progrrammer before
        /// </summary>
        /// <param name="name">the name of the snapshot to load</param>
        /// <returns><code>true</code> if the snapshot was loaded, <code>false</code> if snapshot does not exist</returns>
        public bool loadSnapshot(string name) {
            lock (programmerSnapshots) {
                if (programmerSnapshots.ContainsKey(name)) {
                    // Copies are loaded so that edits do not change the stored snapshot. The clear
                    // writes undo, so a snapshot load can be undone.
                    ISceneEntry[] tmp = programmerSnapshots[name].Select(c => c.copy()).ToArray();
                    clear(true, false);
                    addSceneEntry(tmp);
                    playSceneEntry(tmp);
                    OnSceneChanged(new GenericMessage("SceneChanged_LoadSnapshot"));
                    return true;
                }
                return false;
            }
        }

        /// <summary>
        /// Writes a snapshot
        /// </summary>
        /// <param name="name">the name of the snapshot to write</param>
        public void writeSnapshot(string name) {
            lock (programmerSnapshots) {
                if (!programmerSnapshots.ContainsKey(name)) programmerSnapshots[name] = new List<ISceneEntry>();
                List<ISceneEntry> lst = programmerSnapshots[name];
                lst.Clear();
                // The snapshot stores copies, so later programmer edits leave it unchanged.
                lst.AddRange(WorkingScene.SceneEntrys.Select(c => c.copy()));
                OnSnapshotsChanged();
            }
        }

        public void clearSnapshots() {
            lock (programmerSnapshots) {
                programmerSnapshots.Clear();
                OnSnapshotsChanged();
            }
        }

        #endregion

        #endregion

        #region Output

        private EOutputMode outputMode;

        /// <summary>
        /// Sets the outputMode for all values in this register
        /// </summary>
        /// <param name="mode">the outputMode to set</param>
        public bool setOutputMode(EOutputMode mode) {
            if (OutputMode != mode) {
                OutputMode = mode;
                setOutputModeActions();
                return true;
            }
            return false;
        }

        private void setOutputModeActions() {
            // Every mode change rebuilds the register, so values from the old mode are withdrawn
            // before the replay.
            createNewRegister();
            if (OutputMode == EOutputMode.Activated || OutputMode == EOutputMode.Filtering) {
                playSceneEntry(WorkingScene.SceneEntrys.ToArray());
            }
        }

        #endregion

        /// <summary>
        /// Sets a new fileterpredicate
        /// used at DMX-Assign screen
        /// </summary>
        /// <param name="predicate">The predicate to use for filtering, null to clear the filter</param>
        public void setFilterPredicate(ProgrammerFilterPredicate predicate) {
            FilterPredicate = predicate;
            // A new predicate matters only while Filtering. In other modes it takes effect the
            // next time Filtering is switched on.
            if (OutputMode == EOutputMode.Filtering) setOutputModeActions();
        }

        /// <summary>
        /// Creates a new register for this scene
        /// </summary>
        private void createNewRegister() {
            if (Register != null) {
                Register.Dispose();
                Register = null;
            }
            // After disposal the register is left null. playSceneEntry must therefore not run on a
            // disposed programmer.
            if (!IsDisposed) {
                Register = SYMEFENMixer.getInstance().getRegister(Name, this);
                Register.Priority = (long)ProgrammerSettings.Priority;
                Register.SceneListTimestamp = SceneListTimestamp;
            }
        }


        /// <summary>
        /// The entry point for get and set getter
        /// </summary>
        /// <param name="parts"></param>
        /// <param name="pointer"></param>
        /// <exception cref="FormatException"></exception>
        /// <exception cref="ArgumentException"></exception>
        public object lookupProgrammer(string[] parts, int pointer) {
            if (parts.Length == pointer) return this;
            // "Scene" matches when it is the last part or when the next part equals the working
            // scene's ID. Lookup goes on two parts further.
            if (parts[pointer].EqualsIgnoreCase("Scene", true) && (parts.Length == pointer + 1 || parts[pointer + 1].Equals(WorkingScene.ID))) {
                return WorkingScene.lookupScene(parts, pointer + 2);
            }

            if (parts[pointer].EqualsIgnoreCase("Snapshots", true)) {
                return new ReadOnlyCollection<string>(Snapshots);
            }

            return null;
        }


        /// <summary>
        /// Notifies all observers that a scene entry was added, modified or removed
        /// </summary>
        private void OnSceneChanged(IMessage m) {
            if (SceneChanged != null) SceneChanged(m);
        }

        /// <summary>
        /// Notifies all observers that the snapshots have changed
        /// </summary>
        private void OnSnapshotsChanged() {
            if (SnapshotsChanged != null) SnapshotsChanged(new GenericMessage("Snapshots"));
        }

        /// <summary>
        /// Notifies all observers that the output mode changed
        /// </summary>
        private void OnOutputModeChanged() {
            if (OutputModeChanged != null) OutputModeChanged(new GenericMessage("OutputMode"));
        }

        /// <summary>
        /// Disposes the scene
        /// </summary>
        /// <param name="disposing">true if called by Dispose, false if called by Finalizer</param>
        protected override void DisposeHook(bool disposing) {
            SettingsManager.getInstance().SettingChanged -= SettingsManager_SettingChanged;
            MessageManager.getInstance().deregisterMessageListener(this, "DeviceManager", "SelectedDeviceGroupChanged");
            // Clearing withdraws all output and keeps the content source for undo; that source is
            // disposed before the base disposal runs.
            clear(false, false);
            _undoProgrammerContentSource?.Dispose();

            base.DisposeHook(disposing);

            try {
                MessageManager.getInstance().deregisterMessageProducer(this);
            } catch (NotRegisteredException) {
                // ignored
            }
        }

        void IMessageListener.onMessage(IMessage message) {
            if (message is SelectedDeviceGroupChangeMessage) {
                if (Equals((message as SelectedDeviceGroupChangeMessage).SessionName, session.Name)) {
                    // Relative deltas are tied to the current group selection and start again when
                    // this session's selected group changes.
                    relativeValues.Clear();
                    valuesBackup.Clear();
                }
            }
        }

        #region Helpers

        /**
         * Related to Settingsmanager
         */
        void SettingsManager_SettingChanged(object s, SettingChangedEventArgs args) {
            if (ProgrammerSettings.PRIORITY_SETTING.Equals(args.PropertyName)) {
                try {
                    // A priority change is applied by cycling the output off and on, which builds
                    // a new register with the new priority. Deactivated needs nothing, since the
                    // next activation reads the setting.
                    EOutputMode old = OutputMode;
                    switch (old) {
                        case EOutputMode.Activated:
                        case EOutputMode.Filtering:
                            setOutputMode(EOutputMode.Deactivated);
                            setOutputMode(old);
                            break;
                    }
                } catch (Exception e) {
                    log.Warn("Error when applying new Settings: {0}", e, e.Message);
                }
            }
        }

        #endregion
    }
}
