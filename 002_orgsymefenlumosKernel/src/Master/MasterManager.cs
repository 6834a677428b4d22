/*
 * Keeps the lighting master levels: the grand master with its flash and stomp overrides, one
 * intensity master per device group, speed masters and parameter masters. Every add, remove or
 * value change is announced as a MasterChangedMessage through the MasterChanged event, and the
 * class registers itself with MessageManager as a message producer. Group masters follow device
 * group events and each group's GroupMaster property. Speed and parameter masters are also entered
 * into ParameterManager's registry by name. Projects load in two phases: speed, parameter and
 * grand masters before containers, group masters after them, once device groups exist. Saving
 * writes everything back to one project resource.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using LumosLIB.Kernel.Scene.Fanning.Parameter;
using LumosLIB.Tools;
using org.symefen.lumos.Kernel.Devices;
using org.symefen.lumos.Kernel.Exceptions;
using org.symefen.lumos.Kernel.Input.v2;
using org.symefen.lumos.Kernel.Messaging;
using org.symefen.lumos.Kernel.Messaging.Message;
using org.symefen.lumos.Kernel.Messaging.Producer;
using org.symefen.lumos.Kernel.Naming;
using org.symefen.lumos.Kernel.Project;
using org.symefen.lumos.Kernel.Resource;
using org.symefen.lumos.Kernel.Run;
using org.symefen.lumos.Kernel.Scene.Fanning.Parameter;

namespace org.symefen.lumos.Kernel.Master
{
    /// <summary>
    /// Manages the grand master, device group masters, speed masters and parameter masters
    /// </summary>
    public sealed class MasterManager : AbstractManagerAndService, IMasterManager, ILumosProjectManager, IMessageProducer
    {
        /// <summary>
        /// Created eagerly with the class, so the constructor's subscription to device group events
        /// is in place before getInstance first returns.
        /// </summary>
        private static readonly MasterManager instance = new MasterManager();

        /// <summary>
        /// Project resource read by both load phases and rewritten completely by saveProject.
        /// </summary>
        private static readonly LumosResourceMetadata MASTER_FILE = new LumosResourceMetadata("Masters.xml", ELumosResourceType.PROJECT);

        /// <summary>
        /// Starts at full; the FaderValue setter keeps it clamped to 0..1.
        /// </summary>
        private double _grandMasterIntensity = 1.0f;

        /// <summary>
        /// Keyed by device group ID. Callers get a read-only view and cannot add or remove masters
        /// through it.
        /// </summary>
        public IReadOnlyDictionary<string, DeviceGroupIntensityMaster> GroupMaster
        {
            get
            {
                return _groupIntensityMasters.AsReadOnly();
            }
        }

        /// <summary>
        /// Wraps the live collection on every call, so later adds and removes show through.
        /// saveProject iterates this wrapper.
        /// </summary>
        public ReadOnlyCollection<SpeedMaster> SpeedMaster
        {
            get
            {
                return new ReadOnlyCollection<SpeedMaster>(this._speedMasters);
            }
        }

        /// <summary>
        /// Wraps the live collection in the same way as SpeedMaster.
        /// </summary>
        public ReadOnlyCollection<ParameterMaster> ParameterMaster
        {
            get
            {
                return new ReadOnlyCollection<ParameterMaster>(this._parameterMasters);
            }
        }

        /// <summary>
        /// Guarded by locking the dictionary itself in the group methods. Entries are added only by
        /// createDeviceGroupIntensityMaster.
        /// </summary>
        private readonly Dictionary<string, DeviceGroupIntensityMaster> _groupIntensityMasters = new Dictionary<string, DeviceGroupIntensityMaster>();

        /// <summary>
        /// Speed masters are locked only while they are looked up, numbered or cleared in
        /// closeProject.
        /// </summary>
        private readonly Collection<SpeedMaster> _speedMasters = new Collection<SpeedMaster>();
        private readonly Collection<ParameterMaster> _parameterMasters = new Collection<ParameterMaster>();

        /// <summary>
        /// Overrides read by MasterIntensity; stomp takes precedence over flash.
        /// </summary>
        private bool flash = false;
        private bool stomp = false;

        public event LumosMessageEvent MasterChanged;

        /// <summary>
        /// Private, as the static instance is the only one. It listens to DeviceManager so that
        /// masters follow groups as they are added, removed or retagged.
        /// </summary>
        private MasterManager()
        {
            DeviceManager.getInstance().DeviceGroupChanged += DeviceManager_DeviceGroupChanged;
        }

        /// <summary>
        /// Returns the single instance created at class load.
        /// </summary>
        public static MasterManager getInstance()
        {
            return instance;
        }

        /// <summary>
        /// Identifies this producer to MessageManager; it is the same string as the manager name.
        /// </summary>
        string IMessageProducer.ProducerID
        {
            get
            {
                return ((IManager)this).ManagerName;
            }
        }

        /// <summary>
        /// Getter for group intensity values
        /// </summary>
        /// <param name="groupId">Group ID</param>
        /// <returns>Group intensity</returns>
        public double getDeviceGroupFaderValue(string groupId)
        {
            // The lookup is done under the same lock as the writers, so it never sees the
            // dictionary mid-change.
            lock (_groupIntensityMasters)
            {
                DeviceGroupIntensityMaster master;
                if (this._groupIntensityMasters.TryGetValue(groupId, out master))
                {
                    return master.FaderValue;
                }
                // A group without a master counts as full (1.0), so it leaves intensity unscaled.
                return 1.0f;
            }
        }

        /// <summary>
        /// Setter for device group intensity
        /// </summary>
        /// <param name="groupId">Group Id</param>
        /// <param name="intensity">New Intensity</param>
        /// <returns>True if value changed</returns>
        public bool setDeviceGroupFaderValue(string groupId, double intensity)
        {
            // Out-of-range input is clamped, not rejected. For example, 1.4 becomes 1.0 and -0.2
            // becomes 0.0.
            intensity = intensity.Limit(0.0f, 1.0f);
            lock (_groupIntensityMasters)
            {
                DeviceGroupIntensityMaster master;
                // A master is created on demand for any existing group, even one whose GroupMaster
                // flag is off. An unknown group ID makes the method return false.
                if (!this._groupIntensityMasters.TryGetValue(groupId, out master))
                {
                    // Create device group intensity master on request also if no gui representation in group manager
                    IDeviceGroup group = DeviceManager.getInstance().GetDeviceGroupByID(groupId);
                    if (group != null)
                    {
                        master = this.createDeviceGroupIntensityMaster(group);
                    }
                    else return false;
                }
                // Changes of 0.001 or less are ignored and report false. For example, going from
                // 0.5 to 0.5005 does nothing. Any change event comes from the master's
                // FaderValueChanged, which is handled below.
                if (Math.Abs(master.FaderValue - intensity) > 0.001)
                {
                    master.FaderValue = intensity;
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Keeps the group master dictionary in line with device group add and remove messages, and
        /// makes sure each group it sees is watched for GroupMaster changes.
        /// </summary>
        private void DeviceManager_DeviceGroupChanged(IMessage message)
        {
            if (message is DeviceGroupChangedMessage m)
            {
                // Masters are keyed by group ID, so a rename needs no change here.
                if (m.Type.Equals(AbstractChangedMessage.EChangeType.RENAMED))
                {
                    return;
                }

                // The group is looked up in DeviceManager's current group list. If no group there
                // has the message's ID, nothing happens, not even the property subscription.
                IDeviceGroup gui = DeviceManager.getInstance().DeviceGroups.SingleOrDefault(g => g.ID.Equals(m.DeviceGroupID));
                if (gui == null) return;
                // The lock covers the whole if/else chain that follows. The PropertyChanged
                // re-subscription after it runs outside the lock.
                lock (_groupIntensityMasters)
                //Group added
                if (m.Type.Equals(AbstractChangedMessage.EChangeType.ADDED) && !_groupIntensityMasters.ContainsKey(gui.ID))
                {
                    // A master is only created for groups whose GroupMaster flag is set. Other
                    // groups get one later when the flag turns on, or on demand through
                    // setDeviceGroupFaderValue.
                    if (gui.GroupMaster) this.createDeviceGroupIntensityMaster(gui);
                }
                //Group removed
                else if (m.Type.Equals(AbstractChangedMessage.EChangeType.REMOVED) && _groupIntensityMasters.ContainsKey(gui.ID))
                {
                    // Removal is announced here, not through the master's Disposed event, whose
                    // handler sends no message.
                    this._groupIntensityMasters.Remove(gui.ID);
                    MasterChanged?.Invoke(new MasterChangedMessage(gui.ID, MasterChangedMessage.EMasterChangeType.GROUP, AbstractChangedMessage.EChangeType.REMOVED));
                }
                // The detach-then-attach pair keeps exactly one handler per group, however many
                // change messages arrive for it.
                gui.PropertyChanged -= Group_PropertyChanged;
                gui.PropertyChanged += Group_PropertyChanged;
            }
        }

        /// <summary>
        /// Reacts to a group's GroupMaster flag. Turning it on creates the master and turning it
        /// off removes it, each with its own MasterChanged message.
        /// </summary>
        private void Group_PropertyChanged(object sender, PropertyChangedEventArgs args)
        {
            if (sender is IDeviceGroup gui)
            {
                // Only the GroupMaster property matters here. NewValue is cast to bool, so this
                // handler relies on that property carrying a bool.
                if (args.PropertyName.Equals("GroupMaster"))
                {
                    bool isMaster = (bool)args.NewValue;
                    lock (_groupIntensityMasters)
                    if (isMaster && !_groupIntensityMasters.ContainsKey(gui.ID)) this.createDeviceGroupIntensityMaster(gui);
                    else if (!isMaster && _groupIntensityMasters.ContainsKey(gui.ID))
                    {
                        this._groupIntensityMasters.Remove(gui.ID);
                        MasterChanged?.Invoke(new MasterChangedMessage(gui.ID, MasterChangedMessage.EMasterChangeType.GROUP, AbstractChangedMessage.EChangeType.REMOVED));
                    }
                }
            }
        }

        /// <summary>
        /// The only place group masters are built. It wires the Disposed and FaderValueChanged
        /// handlers, stores the master under the group ID, replacing any entry already there, and
        /// announces ADDED. It does not take the lock itself.
        /// </summary>
        private DeviceGroupIntensityMaster createDeviceGroupIntensityMaster(IDeviceGroup g)
        {
            DeviceGroupIntensityMaster master = new DeviceGroupIntensityMaster(g);
            // Detaching before attaching keeps handlers from doubling if the same master is ever
            // wired twice.
            master.Disposed -= DeviceGroupIntensityMaster_Disposed;
            master.Disposed += DeviceGroupIntensityMaster_Disposed;
            master.FaderValueChanged -= DeviceGroupIntensityMaster_FaderValueChanged;
            master.FaderValueChanged += DeviceGroupIntensityMaster_FaderValueChanged;
            this._groupIntensityMasters[g.ID] = master;
            MasterChanged?.Invoke(new MasterChangedMessage(master.DeviceGroupID, MasterChangedMessage.EMasterChangeType.GROUP, AbstractChangedMessage.EChangeType.ADDED));
            return master;
        }

        /// <summary>
        /// Turns a group master's value change into a GROUP CHANGED message. The ID stays null if
        /// the sender is not a DeviceGroupIntensityMaster.
        /// </summary>
        private void DeviceGroupIntensityMaster_FaderValueChanged(object sender, EventArgs e)
        {
            string groupId = null;
            if (sender is DeviceGroupIntensityMaster)
                groupId = ((DeviceGroupIntensityMaster)sender).DeviceGroupID;
            MasterChanged?.Invoke(new MasterChangedMessage(groupId, MasterChangedMessage.EMasterChangeType.GROUP, AbstractChangedMessage.EChangeType.CHANGED));
        }

        /// <summary>
        /// A disposed master removes itself from the dictionary and is unhooked, so it can no
        /// longer raise messages. No REMOVED message is sent from here.
        /// </summary>
        private void DeviceGroupIntensityMaster_Disposed(object sender, EventArgs e)
        {
            lock (this._groupIntensityMasters)
            {
                var master = (DeviceGroupIntensityMaster)sender;
                this._groupIntensityMasters.Remove(master.DeviceGroupID);
                master.Disposed -= DeviceGroupIntensityMaster_Disposed;
                master.FaderValueChanged -= DeviceGroupIntensityMaster_FaderValueChanged;
            }
        }

        /// <summary>
        /// Rejects a master that is already present, one whose ID is already used, or one whose
        /// Name matches an existing master; each case returns false with nothing changed.
        /// </summary>
        public bool addSpeedMaster(SpeedMaster speedMaster)
        {
            if (this._speedMasters.Contains(speedMaster) || this.getSpeedMaster(speedMaster.ID) != null || this._speedMasters.Any(sm => sm.Name.Equals(speedMaster.Name)))
                return false;
            // Handlers are attached only after the duplicate checks pass, and both value and name
            // changes share one handler.
            speedMaster.ValueChanged -= SpeedMaster_ValueOrNameChanged;
            speedMaster.NameChanged -= SpeedMaster_ValueOrNameChanged;
            speedMaster.ValueChanged += SpeedMaster_ValueOrNameChanged;
            speedMaster.NameChanged += SpeedMaster_ValueOrNameChanged;

            // Number 0 means unassigned. The lowest free number from 1 upward is taken. For
            // example, with used numbers {1, 2, 4}, the loop stops at 3.
            if (speedMaster.Number == 0)
            {
                HashSet<uint> numbers = UsedSpeedMasterNumbers();
                uint i = 1;
                while (numbers.Contains(i)) i++;
                speedMaster.Number = i;
            }

            this._speedMasters.Add(speedMaster);
            // Registration is keyed by the current name. The name is not re-registered when it
            // changes later; removeSpeedMaster drops the entry under whatever name it has.
            lock (ParameterManager.getInstance().registeredParameterInstance)
                ParameterManager.getInstance().registeredParameterInstance[speedMaster.Name] = speedMaster;
            // ADDED is announced only after the master is in the collection and the registry, so
            // listeners can already look it up.
            MasterChanged?.Invoke(new MasterChangedMessage(((ISpeedMaster)speedMaster).ID, MasterChangedMessage.EMasterChangeType.SPEED, AbstractChangedMessage.EChangeType.ADDED));
            return true;
        }

        /// <summary>
        /// Delegates to the ID overload, so removal works for any instance carrying that ID.
        /// </summary>
        public bool removeSpeedMaster(SpeedMaster speedMaster)
        {
            return this.removeSpeedMaster(speedMaster.ID);
        }

        public bool removeSpeedMaster(string id)
        {
            SpeedMaster master = this.getSpeedMaster(id);
            if (master != null)
            {
                // Handlers are detached first so the removed master can no longer raise CHANGED
                // messages.
                master.ValueChanged -= SpeedMaster_ValueOrNameChanged;
                master.NameChanged -= SpeedMaster_ValueOrNameChanged;
                this._speedMasters.Remove(master);
                // Every registry entry pointing at this instance is removed, whatever its key.
                // Keys are snapshotted with ToList because a dictionary cannot be changed while it
                // is being enumerated.
                lock (ParameterManager.getInstance().registeredParameterInstance)
                    foreach (string name in ParameterManager.getInstance().registeredParameterInstance.Where(p => p.Value == master).Select(p => p.Key).ToList())
                        ParameterManager.getInstance().registeredParameterInstance.Remove(name);
                MasterChanged?.Invoke(new MasterChangedMessage(master.ID, MasterChangedMessage.EMasterChangeType.SPEED, AbstractChangedMessage.EChangeType.REMOVED));
                return true;
            }
            else return false;
        }

        /// <summary>
        /// Looks up by ID under the collection lock. It returns null when nothing matches and also
        /// when the search throws.
        /// </summary>
        public SpeedMaster getSpeedMaster(string id)
        {
            SpeedMaster master = null;
            lock (_speedMasters)
            {
                try
                {
                    // The static string.Equals lets a null ID match a master whose ID is null,
                    // instead of throwing.
                    master = this._speedMasters.ToList().FirstOrDefault(sm => string.Equals(sm.ID, id));
                    return master;
                }
                catch (Exception)
                {
                    return null;
                }
            }
        }

        /// <summary>
        /// Passes the value through unchanged; any range limit is left to SpeedMaster. A CHANGED
        /// message follows only if the master raises ValueChanged.
        /// </summary>
        public bool setSpeedMasterValue(string id, double speed)
        {
            SpeedMaster speedMaster = this.getSpeedMaster(id);
            if (speedMaster != null)
            {
                speedMaster.FaderValue = speed;
                return true;
            }
            else return false;
        }

        /// <summary>
        /// Only the master's Name changes here. The ParameterManager entry added under the old name
        /// stays under that key.
        /// </summary>
        public bool setSpeedMasterName(string id, string name)
        {
            SpeedMaster speedMaster = this.getSpeedMaster(id);
            if (speedMaster != null)
            {
                speedMaster.Name = name;
                return true;
            }
            else return false;
        }

        /// <summary>
        /// One handler for both events, so value and name changes produce the same SPEED CHANGED
        /// message.
        /// </summary>
        private void SpeedMaster_ValueOrNameChanged(object sender, EventArgs e)
        {
            MasterChanged?.Invoke(new MasterChangedMessage(((ISpeedMaster)sender).ID, MasterChangedMessage.EMasterChangeType.SPEED, AbstractChangedMessage.EChangeType.CHANGED));
        }

        /// <summary>
        /// Collects the Number values in use, leaving out masters with the given IDs. For example,
        /// with a→1 and b→2, excluding "a" yields {2}. This lets a master's own number be ignored
        /// when numbers are checked.
        /// </summary>
        public HashSet<uint> UsedSpeedMasterNumbers(params string[] excludedSpeedMasters)
        {
            return GetSpeedMastersExcluded(excludedSpeedMasters).Select(c => c.Number).ToHashSet();
        }

        /// <summary>
        /// The single-ID branch gives the same result as the array branch. A null or empty array
        /// excludes nothing.
        /// </summary>
        private IEnumerable<ISpeedMaster> GetSpeedMastersExcluded(params string[] excludedSpeedMasters)
        {
            IEnumerable<SpeedMaster> result = this._speedMasters.AsEnumerable();
            if (excludedSpeedMasters != null && excludedSpeedMasters.Length > 0)
            {
                if (excludedSpeedMasters.Length == 1) result = result.Where(c => !c.ID.Equals(excludedSpeedMasters[0]));
                else result = result.Where(c => !excludedSpeedMasters.Contains(c.ID));
            }

            // The result is materialized, so callers get a snapshot that later collection changes
            // do not affect.
            List<SpeedMaster> list = result.ToList();

            return list;
        }

        /// <summary>
        /// Unlike addSpeedMaster, this checks only instance and ID, not name. A duplicate name
        /// overwrites the earlier registry entry under that name.
        /// </summary>
        public bool addParameterMaster(ParameterMaster parameterMaster)
        {
            if (this._parameterMasters.Contains(parameterMaster) || this.getParameterMaster(parameterMaster.ID) != null)
                return false;
            parameterMaster.ValueChanged -= ParameterMaster_ValueOrNameChanged;
            parameterMaster.NameChanged -= ParameterMaster_ValueOrNameChanged;
            parameterMaster.ValueChanged += ParameterMaster_ValueOrNameChanged;
            parameterMaster.NameChanged += ParameterMaster_ValueOrNameChanged;

            // Number assignment follows the same lowest-free-number-from-1 rule as speed masters.
            if (parameterMaster.Number == 0)
            {
                var numbers = UsedParameterMasterNumbers();
                uint i = 1;
                while (numbers.Contains(i)) i++;
                parameterMaster.Number = i;
            }

            this._parameterMasters.Add(parameterMaster);
            // Registry key is the name at add time, as for speed masters.
            lock (ParameterManager.getInstance().registeredParameterInstance)
                ParameterManager.getInstance().registeredParameterInstance[parameterMaster.Name] = parameterMaster;
            MasterChanged?.Invoke(new MasterChangedMessage(((IParameterMaster)parameterMaster).ID, MasterChangedMessage.EMasterChangeType.PARAMETER, AbstractChangedMessage.EChangeType.ADDED));
            return true;
        }

        /// <summary>
        /// Delegates to the ID overload.
        /// </summary>
        public bool removeParameterMaster(ParameterMaster parameterMaster)
        {
            return this.removeParameterMaster(parameterMaster.ID);
        }

        /// <summary>
        /// Mirrors removeSpeedMaster: detach handlers, drop from the collection, purge every
        /// registry entry that points to the instance, then announce REMOVED.
        /// </summary>
        public bool removeParameterMaster(string id)
        {
            var master = this.getParameterMaster(id);
            if (master != null)
            {
                master.ValueChanged -= ParameterMaster_ValueOrNameChanged;
                master.NameChanged -= ParameterMaster_ValueOrNameChanged;
                this._parameterMasters.Remove(master);
                lock (ParameterManager.getInstance().registeredParameterInstance)
                    foreach (string name in ParameterManager.getInstance().registeredParameterInstance.Where(p => p.Value == master).Select(p => p.Key).ToList())
                        ParameterManager.getInstance().registeredParameterInstance.Remove(name);
                MasterChanged?.Invoke(new MasterChangedMessage(((IParameterMaster)master).ID, MasterChangedMessage.EMasterChangeType.PARAMETER, AbstractChangedMessage.EChangeType.REMOVED));
                return true;
            }
            else return false;
        }

        /// <summary>
        /// Unlike getSpeedMaster, this searches the live collection with no snapshot and no
        /// exception guard. It returns null when no ID matches.
        /// </summary>
        public ParameterMaster getParameterMaster(string id)
        {
            lock (_parameterMasters)
            {
                var master = this._parameterMasters.FirstOrDefault(sm => string.Equals(sm.ID, id));
                return master;
            }
        }

        /// <summary>
        /// Passes the value through without clamping, as setSpeedMasterValue does.
        /// </summary>
        public bool setParameterMasterValue(string id, double value)
        {
            var parameterMaster = this.getParameterMaster(id);
            if (parameterMaster != null)
            {
                parameterMaster.FaderValue = value;
                return true;
            }
            else return false;
        }

        /// <summary>
        /// Renames only the master itself; registry keys are left as they were.
        /// </summary>
        public bool setParameterMasterName(string id, string name)
        {
            var parameterMaster = this.getParameterMaster(id);
            if (parameterMaster != null)
            {
                parameterMaster.Name = name;
                return true;
            }
            else return false;
        }

        /// <summary>
        /// Produces PARAMETER CHANGED for both value and name changes.
        /// </summary>
        private void ParameterMaster_ValueOrNameChanged(object sender, EventArgs e)
        {
            MasterChanged?.Invoke(new MasterChangedMessage(((IParameterMaster)sender).ID, MasterChangedMessage.EMasterChangeType.PARAMETER, AbstractChangedMessage.EChangeType.CHANGED));
        }

        /// <summary>
        /// Same exclusion-by-ID rule as UsedSpeedMasterNumbers, applied to parameter masters.
        /// </summary>
        public HashSet<uint> UsedParameterMasterNumbers(params string[] excludedParameterMasters)
        {
            return GetParameterMastersExcluded(excludedParameterMasters).Select(c => c.Number).ToHashSet();
        }

        /// <summary>
        /// Returns a materialized list, as GetSpeedMastersExcluded does.
        /// </summary>
        private IEnumerable<IParameterMaster> GetParameterMastersExcluded(params string[] excludedParameterMasters)
        {
            IEnumerable<ParameterMaster> result = this._parameterMasters.AsEnumerable();
            if (excludedParameterMasters != null && excludedParameterMasters.Length > 0)
            {
                if (excludedParameterMasters.Length == 1) result = result.Where(c => !c.ID.Equals(excludedParameterMasters[0]));
                else result = result.Where(c => !excludedParameterMasters.Contains(c.ID));
            }

            List<ParameterMaster> list = result.ToList();

            return list;
        }

        /// <summary>
        /// Fixed display name, also written into the saved GrandMaster item.
        /// </summary>
        public string Name => "Grand Master";

        /// <summary>
        /// Grand master level, clamped to 0..1. Only a real change sends a GRAND message, which has
        /// an empty ID.
        /// </summary>
        public double FaderValue
        {
            get
            {
                return this._grandMasterIntensity;
            }
            set
            {
                // For example, setting 1.7 stores 1.0. If the stored value was already 1.0, no
                // message is sent.
                double newValue = value.Limit(0.0f, 1.0f);
                if (newValue != this._grandMasterIntensity)
                {
                    this._grandMasterIntensity = newValue;
                    MasterChanged?.Invoke(new MasterChangedMessage(string.Empty, MasterChangedMessage.EMasterChangeType.GRAND, AbstractChangedMessage.EChangeType.CHANGED));
                }
            }
        }

        /// <summary>
        /// The effective grand intensity. Stomp forces 0 and flash forces 1, and if both are set
        /// the result is 0. Otherwise it is the fader value.
        /// </summary>
        public double MasterIntensity
        {
            get
            {
                if (stomp) return 0.0f;
                else if (flash) return 1.0f;
                else return this.FaderValue;
            }
        }

        /// <summary>
        /// Setting the current value again is ignored, so there is no redundant message.
        /// </summary>
        public bool Flash
        {
            get
            {
                return this.flash;
            }
            set
            {
                if (this.flash == value) return;
                this.flash = value;
                MasterChanged?.Invoke(new MasterChangedMessage(string.Empty, MasterChangedMessage.EMasterChangeType.GRAND, AbstractChangedMessage.EChangeType.CHANGED));
            }
        }

        /// <summary>
        /// Same no-op-on-same-value rule as Flash.
        /// </summary>
        public bool Stomp
        {
            get
            {
                return this.stomp;
            }
            set
            {
                if (this.stomp == value) return;
                this.stomp = value;
                MasterChanged?.Invoke(new MasterChangedMessage(string.Empty, MasterChangedMessage.EMasterChangeType.GRAND, AbstractChangedMessage.EChangeType.CHANGED));
            }
        }

        /// <summary>
        /// Sets the intensity of all fixtures to full intensity
        /// </summary>
        public void Full()
        {
            // Goes through the FaderValue setter, so the clamp and change message apply.
            this.FaderValue = 1;
        }

        /// <summary>
        /// Shuts the outputs and with that the fixtures instantly down
        /// </summary>
        public void Black()
        {
            // Also uses the setter; stomp, not this, is the override that ignores the fader.
            FaderValue = 0;
        }

        /// <summary>
        /// All three keys are checked before any are applied, so a missing key throws with the
        /// grand master state untouched. Applying them can send up to three GRAND messages.
        /// </summary>
        void IIntensityMaster.LoadFromManagedTree(ManagedTreeItem m)
        {
            if (!m.hasValue<double>("FaderValue")) throw ItemLoadException.UnableToLoad("FaderValue", "GrandMaster");
            if (!m.hasValue<bool>("Flash")) throw ItemLoadException.UnableToLoad("Flash", "GrandMaster");
            if (!m.hasValue<bool>("Stomp")) throw ItemLoadException.UnableToLoad("Stomp", "GrandMaster");
            FaderValue = m.getValue<double>("FaderValue");
            Flash = m.getValue<bool>("Flash");
            Stomp = m.getValue<bool>("Stomp");
        }

        /// <summary>
        /// Also writes Name, which loading does not read back.
        /// </summary>
        void IIntensityMaster.SaveToManagedTree(ManagedTreeItem m)
        {
            m.setValue<string>("Name", Name);
            m.setValue<double>("FaderValue", FaderValue);
            m.setValue<bool>("Flash", Flash);
            m.setValue<bool>("Stomp", Stomp);
        }

        // ---- Project Manager Implementation ----

        ELoadTime ILumosProjectManager.LoadTime
        {
            get
            {
                // Both phases are declared, and loadProject dispatches on the single phase it is
                // given.
                return ELoadTime.BEFORE_CONTAINERS | ELoadTime.AFTER_CONTAINERS;
            }
        }

        bool ILumosProjectManager.Dirty
        {
            get
            {
                // Always reports clean, so nothing here marks the project as changed.
                return false;
            }
        }

        /// <summary>
        /// Close project for master manager
        /// </summary>
        /// <param name="context">LumosIOContext</param>
        void ILumosProjectManager.closeProject(LumosIOContext context)
        {
            // Group and parameter masters are only cleared, while speed masters are disposed
            // first. No REMOVED messages are sent. The grand master, flash and stomp keep their
            // values.
            lock(_groupIntensityMasters) _groupIntensityMasters.Clear();
            lock(_speedMasters) {
                this._speedMasters.ForEach(sm => sm.Dispose());
                this._speedMasters.Clear();
            }
            lock(_parameterMasters) this._parameterMasters.Clear();
        }

        /// <summary>
        /// Load for masters - before container to be able to set device group masters later on
        /// </summary>
        /// <param name="context">LumosIOContext</param>
        void ILumosProjectManager.loadProject(LumosIOContext context, ELoadTime time)
        {
            // Any other time value does nothing.
            if (time == ELoadTime.BEFORE_CONTAINERS)
                this.LoadBeforeContainer();
            else if (time == ELoadTime.AFTER_CONTAINERS)
                this.LoadAfterContainer();
        }

        /// <summary>
        /// Runs before containers so speed and parameter masters exist when containers load. The
        /// grand master is restored here too.
        /// </summary>
        private void LoadBeforeContainer()
        {
            if (ResourceManager.getInstance().existsResource(EResourceType.PROJECT, MASTER_FILE))
            {
                // Opened with exclusive access; the same resource is opened again in the
                // after-container phase.
                LumosResource resource = ResourceManager.getInstance().loadResource(EResourceAccess.EXCLUSIVE, EResourceType.PROJECT, MASTER_FILE);
                ManagedTreeItem root = resource.ManagedData;

                // Grand master
                ManagedTreeItem specialMasters = root.GetChild("SpecialMasters");
                // A missing SpecialMasters section leaves the grand master as it is.
                if (specialMasters != null)
                {
                    ManagedTreeItem gm = specialMasters.GetChild("GrandMaster");
                    ((IIntensityMaster)this).LoadFromManagedTree(gm);
                }

                // Speedmaster
                ManagedTreeItem speedMasters = root.GetChild("SpeedMasters");
                if (speedMasters != null)
                {
                    // Goes through addSpeedMaster, so duplicates by instance, ID or name are
                    // dropped silently and unset numbers get assigned.
                    foreach (ManagedTreeItem smItem in speedMasters.GetChildren("SpeedMaster"))
                        addSpeedMaster(Master.SpeedMaster.LoadFromManagedTree(smItem));
                }

                //ParameterMaster
                ManagedTreeItem parameterMasters = root.GetChild("ParameterMasters");
                if (parameterMasters != null)
                {
                    // Goes through addParameterMaster, so duplicate IDs are dropped silently.
                    foreach (ManagedTreeItem smItem in parameterMasters.GetChildren("ParameterMaster"))
                        addParameterMaster(Master.ParameterMaster.LoadFromManagedTree(smItem));
                }
            }

            // When the project gave no speed or parameter masters, a default named instance is
            // requested from ParameterManager.
            if (_speedMasters.Empty()) ParameterManager.getInstance().GetParameterInstance("SpeedMaster 1", true);
            if (_parameterMasters.Empty()) ParameterManager.getInstance().GetParameterInstance("ParameterMaster 1", true);
        }

        /// <summary>
        /// Runs after containers so the device groups named in the file can be resolved to masters.
        /// </summary>
        private void LoadAfterContainer()
        {
            if (ResourceManager.getInstance().existsResource(EResourceType.PROJECT, MASTER_FILE))
            {
                LumosResource resource = ResourceManager.getInstance().loadResource(EResourceAccess.EXCLUSIVE, EResourceType.PROJECT, MASTER_FILE);
                ManagedTreeItem root = resource.ManagedData;
                ManagedTreeItem groupMasters = root.GetChild("GroupMasters");

                if (groupMasters != null)
                {
                    foreach (ManagedTreeItem groupItem in groupMasters.GetChildren("GroupMaster"))
                    {
                        // Each saved group entry must carry an ID, or loading stops with an
                        // ItemLoadException.
                        if (!groupItem.hasValue<string>("ID")) throw ItemLoadException.UnableToLoad("ID", "GroupMaster");
                        string groupID = groupItem.getValue<string>("ID");

                        DeviceGroupIntensityMaster group;
                        // An existing master is reused. Otherwise one is created only if the group
                        // still exists, and entries for unknown groups are skipped.
                        if (!this._groupIntensityMasters.TryGetValue(groupID, out group))
                        {
                            IDeviceGroup gui = DeviceManager.getInstance().GetDeviceGroupByID(groupID);
                            if (gui != null) group = this.createDeviceGroupIntensityMaster(gui);
                        }
                        if (group != null)
                            ((IIntensityMaster)group).LoadFromManagedTree(groupItem);
                    }
                }
            }
        }

        /// <summary>
        /// Builds the whole Masters tree from scratch and saves it, replacing the earlier resource
        /// contents.
        /// </summary>
        void ILumosProjectManager.saveProject(LumosIOContext context)
        {
            ManagedTreeItem root = new ManagedTreeItem("Masters");

            // Grand Master
            ManagedTreeItem specialMasters = new ManagedTreeItem("SpecialMasters");
            root.AddChild(specialMasters);

            ManagedTreeItem gm = new ManagedTreeItem("GrandMaster");
            specialMasters.AddChild(gm);
            ((IIntensityMaster)this).SaveToManagedTree(gm);

            // Group Masters
            ManagedTreeItem groupMasters = new ManagedTreeItem("GroupMasters");
            root.AddChild(groupMasters);
            // One entry is written for every device group, whether or not its GroupMaster flag is
            // set.
            foreach (string groupMasterID in DeviceManager.getInstance().DeviceGroups.Select(dg => dg.ID))
            {
                ManagedTreeItem groupMasterItem = new ManagedTreeItem("GroupMaster");
                groupMasters.AddChild(groupMasterItem);
                groupMasterItem.setValue<string>("ID", groupMasterID);

                IIntensityMaster intensityMaster = this._groupIntensityMasters.SingleOrDefault(gim => gim.Key.Equals(groupMasterID)).Value;
                // Groups without a master get one created here, which also sends an ADDED message,
                // so every group has a saved level.
                if (intensityMaster == null)
                {
                    intensityMaster = this.createDeviceGroupIntensityMaster(DeviceManager.getInstance().GetDeviceGroupByID(groupMasterID));
                }
                intensityMaster.SaveToManagedTree(groupMasterItem);
            }

            // Speed Master
            ManagedTreeItem speedMasters = new ManagedTreeItem("SpeedMasters");
            root.AddChild(speedMasters);
            // Iterates the read-only wrapper over the live collection.
            foreach (SpeedMaster master in this.SpeedMaster)
            {
                ManagedTreeItem speedMasterItem = new ManagedTreeItem("SpeedMaster");
                speedMasters.AddChild(speedMasterItem);
                master.SaveToManagedTree(speedMasterItem);
            }

            // Parameter Master
            ManagedTreeItem parameterMasters = new ManagedTreeItem("ParameterMasters");
            root.AddChild(parameterMasters);
            foreach (ParameterMaster master in this.ParameterMaster)
            {
                ManagedTreeItem parameterMasterItem = new ManagedTreeItem("ParameterMaster");
                parameterMasters.AddChild(parameterMasterItem);
                master.SaveToManagedTree(parameterMasterItem);
            }

            // The resource name comes from MASTER_FILE, matching what the load phases read.
            ResourceManager.getInstance().saveResource(EResourceType.PROJECT, new LumosResource(MASTER_FILE.Name, root));
        }

        // ---- Manager implementation ----
        void IManager.initialize()
        {
            // Base setup runs first, then the instance registers as a producer under its
            // ProducerID.
            this.initializeManager();
            MessageManager.getInstance().registerMessageProducer(this);
        }

        bool IManager.IsInitialized { get => base.IsInitialized; }

        void IManager.shutdown()
        {
            try
            {
                // NotRegisteredException is ignored, so shutdown still completes when registration
                // never happened or was already undone.
                MessageManager.getInstance().deregisterMessageProducer(this);
            }
            catch (NotRegisteredException)
            {
            }
            this.shutdownManager();
        }

        ReadOnlyCollection<Type> IManager.ManagerDependencies
        {
            get
            {
                // Declares MessageManager and InputManager as managers this one depends on.
                List<Type> temp;
                temp = new List<Type>();
                temp.Add(typeof(MessageManager));
                temp.Add(typeof(InputManager));
                return temp.AsReadOnly();
            }
        }
    }
}
