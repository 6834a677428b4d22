/*
 * Models a named, numbered collection of devices and, in temporary groups, nested groups, and
 * exposes it to the rest of the kernel as one controllable unit. All membership lives in one
 * change-notifying list that every read and write locks, and the flattened device views (Devices,
 * DevicesUnion, DevicesInAllGroups) are rebuilt from it on each call. Membership changes hook each
 * added device's enabled and sub-device events and register an intensity callback on it; these are
 * unhooked on removal and on dispose. The merged and union property lists are built lazily from
 * the current devices and cached until any membership or device event calls ReinitProperties.
 * Name, number, master flag and image are also reachable by name through the parameter methods,
 * which drive saving and loading to a managed tree, and every property change marks the group
 * Dirty.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Collections.ObjectModel;
using org.symefen.lumos.Kernel.DeviceProperties;
using LumosLIB.Tools;
using org.symefen.lumos.Kernel.Resource;
using org.symefen.lumos.Kernel.Project;
using org.symefen.lumos.Kernel.Mixer.Register;
using org.symefen.lumos.Kernel.Mixer;
using org.symefen.lumos.Kernel.Misc;
using org.symefen.lumos.Kernel.Naming;
using LumosLIB.Kernel.Log;
using System.Diagnostics;
using LumosLIB.Kernel;
using LumosLIB.Tools.Collections;
using LumosLIB.Tools.Saving;

namespace org.symefen.lumos.Kernel.Devices {
    public class DeviceGroup : LumosRemoteObject, IDeviceGroup, IParameterable<GroupParameter> {
        private static readonly ILumosLog log = LumosLogger.getInstance(typeof(DeviceGroup));
		/// <summary>
		/// Separate named logger so dispose stack traces can be switched on without enabling the
		/// class's general debug output.
		/// </summary>
		private static readonly ILumosLog disposeLog = LumosLogger.getInstance("DeviceGroup_Dispose");
		
        #region Fields
        // specific device infos
        private string name;
        private readonly string id;
		/// <summary>
		/// Groups start as master; the flag is only stored, reported and saved here.
		/// </summary>
		private bool _groupMaster = true;
		private uint groupNumber;
		private DeviceImage _image;

		/// <summary>
		/// Single source of truth for membership, holding devices and groups mixed in insertion
		/// order; also used as the lock object for all membership reads and writes.
		/// </summary>
		private readonly ChangeEventList<IDeviceOrGroup> _devicesAndGroups;
		
		/// <summary>
		/// Cache for PropertiesUnion; only ever holds GroupPropertyWrapper instances, which the
		/// rebuild loops rely on when they cast each entry.
		/// </summary>
		private readonly List<IDeviceProperty> propertiesUnion = new List<IDeviceProperty>();
        /// <summary>
        /// Cache for PropertiesMerged, holding GroupPropertyWrapper instances only, like
        /// propertiesUnion.
        /// </summary>
        private readonly List<IDeviceProperty> propertiesMerged = new List<IDeviceProperty>();

		/// <summary>
		/// Kept as fields so the exact same delegate instance is used for += and -=; a fresh lambda
		/// would not match and could never be unsubscribed.
		/// </summary>
		private readonly EventHandler deviceEnabledDelegate = null;
		private readonly EventHandler deviceSubDeviceChangedDelegate = null;

		/// <summary>
		/// Intensity factors keyed by whoever registered them; a second registration with the same
		/// key replaces the earlier callback.
		/// </summary>
		private readonly Dictionary<object, Func<IDeviceOrGroup, double>> _intensityCallbacks = new Dictionary<object, Func<IDeviceOrGroup, double>>();
        #endregion

        #region Constructors

        /// <summary>
        /// Null IDs are rejected because ID drives Equals, GetHashCode and FQN.
        /// </summary>
        public DeviceGroup(string id, bool temporary) {
            if (id == null)
                throw new ArgumentNullException("id", "ID can't be NULL!");

            this.id = id;
		    Temporary = temporary;

		    // The third argument tells the list how to get an ID for each changed item; it casts
		    // to IGUIDeviceOrGroup, so members must implement it.
		    _devicesAndGroups =  new ChangeEventList<IDeviceOrGroup>(
		        DeviceGroupConstants.PropertyName_DevicesAndGroups,
		        OnDevicesAndGroupsChanged,
		        delegate(ListChangedItem<IDeviceOrGroup> c) {return ((IGUIDeviceOrGroup)c.Item).ID;} );
		
			// Any device enable toggle or sub-device change can alter the property sets, so both
			// just invalidate the caches.
			deviceEnabledDelegate = delegate(object s, EventArgs args) { ReinitProperties(); };
			deviceSubDeviceChangedDelegate = delegate(object s, EventArgs args) { ReinitProperties(); };
        }

	    public DeviceGroup(string id, bool temporary, IDeviceOrGroup deviceOrGroup)
            : this(id, temporary) {
            // A null member is ignored here, whereas AddDeviceOrGroup would throw on it.
            if (deviceOrGroup != null)
                AddDeviceOrGroup(deviceOrGroup);
        }

	    public DeviceGroup(string id, bool temporary, IEnumerable<IDeviceOrGroup> devicesAndGroups)
            : this(id, temporary) {
            // A null sequence throws ArgumentNullException from AddDevicesAndGroups.
            AddDevicesAndGroups(devicesAndGroups);
        }

        #endregion
		~DeviceGroup()
		{
			// Passes false to mark that the call comes from the finalizer rather than an explicit
			// dispose.
			Dispose(false);
		}
		
        #region Devices and Groups

		private void OnDevicesAndGroupsChanged(ChangeEventList<IDeviceOrGroup> source, CollectionPropertyChangedEventArgs args)
		{
			// Forwards list changes as group property changes, which also sets Dirty.
			OnPropertyChanged(args);
		}
		
        /// <summary>
        /// Flattens members depth-first and pairs each device with the group that directly contains
        /// it; a device met twice keeps only its first pair, e.g. [A, G{A, B}] yields (A,this),
        /// (B,G).
        /// </summary>
        public ReadOnlyCollection<Pair<IDevice,IDeviceGroup>> DevicesUnion {
            get {
                lock (_devicesAndGroups) {
                    List<Pair<IDevice,IDeviceGroup>> pairs = new List<Pair<IDevice,IDeviceGroup>>();
                    foreach (IDeviceOrGroup dg in _devicesAndGroups) {	
                        if (dg is IDevice) {
                            // Equality here uses the device's Equals, so two device objects that
                            // compare equal count as one.
                            if(pairs.Any(c => c.Left.Equals(dg)))
                                continue;
                            pairs.Add(new Pair<IDevice,IDeviceGroup>((IDevice) dg,this));
                        } else if (dg is IDeviceGroup)
                            foreach (Pair<IDevice,IDeviceGroup> d in ((IDeviceGroup) dg).DevicesUnion)
                                if(pairs.Any(c=>c.Left.Equals(d.Left)))
                                    continue;
                                else
                                    pairs.Add(d);
                        else
                            throw new InvalidOperationException(); 
                    }
                    // Returns a snapshot; later membership changes do not show up in it.
                    return pairs.AsReadOnly(); 
                }
            }
        }
		
        /// <summary>
        /// Like DevicesUnion but without de-duplication, so a device reachable through two paths
        /// appears once per path, each time with its direct parent group.
        /// </summary>
        public ReadOnlyCollection<Pair<IDevice,IDeviceGroup>> DevicesInAllGroups 
        {
            get { 
                lock (_devicesAndGroups) {
                    return _devicesAndGroups.SelectMany<IDeviceOrGroup,Pair<IDevice,IDeviceGroup>> (c => 
                       (c is IDevice) ? new Pair<IDevice,IDeviceGroup>((IDevice)c, this).ToEnumerable<Pair<IDevice,IDeviceGroup>>() :
                            (c is IDeviceGroup) ? ((IDeviceGroup)c).DevicesInAllGroups :
                            throw new InvalidOperationException()).ToList().AsReadOnly();
                }
                
            }
        }

        #region Groups
        
        /// <summary>
        /// Flattens subgroups and removes duplicates keeping each device at its last position: [A,
        /// B, A] reversed is [A, B, A], Distinct gives [A, B], reversed again gives [B, A].
        /// </summary>
        public ReadOnlyCollection<IDevice> Devices 
		{
            get {
                // The lock is reentrant, so this getter may be called from methods that already
                // hold it, such as moveDevice through the indexer.
                lock (_devicesAndGroups)
                    return _devicesAndGroups.SelectMany<IDeviceOrGroup,IDevice> (c => 
                        (c is IDevice) ? ((IDevice)c).ToEnumerable<IDevice>():
                        (c is IDeviceGroup) ? ((IDeviceGroup)c).Devices :
                        throw new InvalidOperationException()).Reverse().Distinct().Reverse().ToList().AsReadOnly();
            }
        }
		
        /// <summary>
        /// Direct device members only; devices inside subgroups are skipped.
        /// </summary>
        public ReadOnlyCollection<IDevice> DevicesWithoutSubgroups 
        {
            get
            {
                lock (_devicesAndGroups)
                    return _devicesAndGroups.OfType<IDevice>().ToList().AsReadOnly();
            }
        }
		
        /// <summary>
        /// Direct subgroup members only, in list order.
        /// </summary>
        public ReadOnlyCollection<IDeviceGroup> Groups 
		{
            get 
			{
                lock (_devicesAndGroups)
                    return _devicesAndGroups.OfType<IDeviceGroup>().ToList().AsReadOnly();
            }
        }
		
        /// <summary>
        /// Returns a copy of the raw member list so callers can iterate it without holding the
        /// lock.
        /// </summary>
        public ReadOnlyCollection<IDeviceOrGroup> DevicesAndGroups 
		{
            get 
			{
                lock (_devicesAndGroups)
                    return _devicesAndGroups.ToList().AsReadOnly();
            }
        }
        
		/// <summary>
		/// Every distinct procedure offered by at least one device, not only procedures shared by
		/// all devices.
		/// </summary>
		public ReadOnlyCollection<ProcedureMetadata> Procedures 
		{
		    get
		    {
		       // Reads Devices outside the lock it takes, so the result reflects membership at
		       // that moment only.
		       return Devices.SelectMany(c=>c.Procedures).Distinct().ToList().AsReadOnly(); 
		    }
		}
		
        /// <summary>
        /// Checks direct membership first, then asks each direct subgroup, which itself recurses
        /// when searchInSubgroups is true.
        /// </summary>
        public bool containsDevice(IDevice device, bool searchInSubgroups)
        {
            lock (_devicesAndGroups) 
            {
                if (_devicesAndGroups.Contains(device))
                    return true;
                
                if(searchInSubgroups)
                    return _devicesAndGroups.OfType<IDeviceGroup>().Any(g => g.containsDevice(device,searchInSubgroups));

                return false;
            }
        }
        
        public bool containsDeviceGroup(IDeviceGroup group, bool searchInSubgroups)
        {
            lock (_devicesAndGroups) 
            {
                if (_devicesAndGroups.Contains(group))
                    return true;
                
                if(searchInSubgroups)
                    return _devicesAndGroups.OfType<IDeviceGroup>().Any(g => g.containsDeviceGroup(group,searchInSubgroups));

                return false;
            }
        }
        #endregion

        /// <summary>
        /// These GUI views cast each element, so every member must also implement the matching GUI
        /// interface.
        /// </summary>
        public ReadOnlyCollection<IGUIDevice> GUIDevices 
		{
            get 		
            {
                return this.Devices.Cast<IGUIDevice>().ToList().AsReadOnly();
            }
        }
        
        public ReadOnlyCollection<IGUIDevice> GUIDevicesWithoutSubgroups 
		{
            get
            {
                return this.DevicesWithoutSubgroups.Cast<IGUIDevice>().ToList().AsReadOnly();
            }
        } 
        
        public ReadOnlyCollection<IGUIDeviceGroup> GUIGroups 
		{
            get 
			{
                return this.Groups.Cast<IGUIDeviceGroup>().ToList().AsReadOnly();
            }
        }
        
        public ReadOnlyCollection<IGUIDeviceOrGroup> GUIDevicesAndGroups 
		{
            get 
			{
                return this.DevicesAndGroups.Cast<IGUIDeviceOrGroup>().ToList().AsReadOnly();
            }
        }
        #endregion
        #region Other
        public virtual string Name 
		{
            get { return name; }
            set 
			{
                // Equals copes with a null on either side, so setting null twice raises no event.
                if(!Equals(name,value)) 
				{
                    name = value;
                    OnPropertyChanged(new PropertyChangedEventArgs("Name", value));
                }
            }
        }
        
        public bool GroupMaster
		{
            get { return _groupMaster; }
	    set {
                if (_groupMaster != value) {
                    _groupMaster = value;
                    OnPropertyChanged(new PropertyChangedEventArgs("GroupMaster",  value));
                }
            }
		}

        /// <summary>
        /// Fixed at construction; it decides whether subgroups may be added and whether the group
        /// has a number.
        /// </summary>
        public bool Temporary { get; }

        public String ID {
            get { return id; }
        }
        
        /// <summary>
        /// A temporary group always reports 0 and ignores writes.
        /// </summary>
        public uint Number 
		{
			get
			{
				// Temporary Groups do not have a Group Number
				return Temporary ? 0 : groupNumber;
			}
			set
			{
				if(Temporary)
					return;
				// The group-number parameter is looked up so the write goes through the same
				// validation as setParameter.
				GroupParameter para = (GroupParameter) ((IParameterable<GroupParameter>) this).WithName(GroupParameter.PARA_GROUP_NUMBER, false);
				// testParameter returns false for 0 and throws ArgumentException if another group
				// already holds the number, so a duplicate value never gets stored silently.
				if(groupNumber != value && testParameter(para,value)) {
					groupNumber = value;
					OnPropertyChanged(new PropertyChangedEventArgs("Number", value));
					// Raised under two names, so listeners of either name are notified.
					OnPropertyChanged(new PropertyChangedEventArgs("GroupNumber", value));
				}
			}
        }
        
        /// <summary>
        /// An explicitly set image takes precedence; otherwise the image used by the most devices
        /// is derived each time.
        /// </summary>
        public DeviceImage Image {
            get
            {
                if (_image != null)
                    return _image;
                // Return the most occured Image of all Devices
                List<DeviceImage> images = Devices.Select (c => c.Image).NotNull ().ToList ();
                if (images.Count > 0)
                {
                    // GroupBy keeps first-seen order and OrderByDescending is stable, so ties go
                    // to the image seen first: images [X, Y, Y, X] give X.
                    var image = images.GroupBy (c => c).OrderByDescending (c => c.Count ()).Select (c => c.Key).FirstOrDefault ();
                    return image;
                }
                return null;
            }
	    set {
                // Only the setter checks for disposal; the getter still works afterwards.
                if (IsDisposed)
                    throw new ObjectDisposedException (ToString ());
                if (!Equals (_image, value)) {
                    _image = value;
                    OnPropertyChanged (new PropertyChangedEventArgs ("Image", value));
                }
            }
        }

        public virtual string FQN 
		{
            // Builds a path from the ID, e.g. ID "7" gives "/DeviceGroup/7".
            get { return "/DeviceGroup/" + ID; } 
        } 
        #endregion
        #region DeviceProperties
		
		/// <summary>
		/// Marks both caches stale rather than rebuilding them, so the rebuild happens on the next
		/// read; the change event also sets Dirty.
		/// </summary>
		private void ReinitProperties()
		{
			PropertiesUnionInitialized = false;
			PropertiesMergedInitialized = false;
			OnPropertyChanged(new PropertyChangedEventArgs("GUIProperties", null));
		}
		
		private bool PropertiesMergedInitialized { get; set; }

		private bool PropertiesUnionInitialized { get; set; }
		
		/// <summary>
		/// Lazy: rebuilds only when the flag was cleared, then wraps the cached list; the wrapper
		/// is recreated on each call.
		/// </summary>
		public SynchronizedReadOnlyCollection<IDeviceProperty> PropertiesMerged
		{
			get
			{
                if (!PropertiesMergedInitialized)
                {
                    initializePropertiesMerged();
                    PropertiesMergedInitialized = true;
                }
                return new SynchronizedReadOnlyCollection<IDeviceProperty>(propertiesMerged, "DeviceGroup.PropertiesMerged");
			}
		}
		
		/// <summary>
		/// Builds the intersection of all devices' properties, ordered as in the first device;
		/// membership uses Contains, and so the properties' Equals.
		/// </summary>
		private void initializePropertiesMerged()
		{
			List<IDeviceProperty> b = new List<IDeviceProperty>();
			ReadOnlyCollection<IDevice> ds = Devices;
			// With no devices the result is empty, so the cache is cleared.
			if (ds.Count > 0) {
				IDevice d = ds[0];
				foreach (IDeviceProperty p in d.Properties) {
					bool isCommon = true;
					for (int j = 1; isCommon && j < ds.Count; j++) {
						if(!ds[j].Properties.Contains(p))
							isCommon = false;
					}
					if(isCommon)
						b.Add(p);
				}
			}
			// Reuses an existing wrapper whose Member equals the property and points it at the
			// current instance, so callers see the same wrapper objects across rebuilds; only new
			// properties get new wrappers.
			for (int i = 0; i < b.Count; i++) {
				IDeviceProperty p = b[i];
				bool found = false;
				foreach (GroupPropertyWrapper m in propertiesMerged) {
					if (m.Member.Equals(p)) {
						b[i] = m;
						found = true;
						m.Member = p;
						break;
					}
				}
				if(!found)
				{
					GroupPropertyWrapper newProperty = new GroupPropertyWrapper(p, this);
					b[i] = newProperty;
				}
			}
			// Entries not found again are dropped when the list is replaced.
			propertiesMerged.Clear();
			propertiesMerged.AddRange(b);
		}
		
		public SynchronizedReadOnlyCollection<IDeviceProperty> PropertiesUnion
		{
			get
			{
                if (!PropertiesUnionInitialized)
                {
                    initializePropertiesUnion();
                    PropertiesUnionInitialized = true;
                }
                return new SynchronizedReadOnlyCollection<IDeviceProperty>(propertiesUnion, "DeviceGroup.PropertiesUnion");
			}
		}
		
		/// <summary>
		/// Same wrapper-reuse scheme as initializePropertiesMerged, but over every distinct
		/// property of any device.
		/// </summary>
		private void initializePropertiesUnion()
		{
			ReadOnlyCollection<IDevice> ds = Devices;
			// Distinct merges properties that compare equal across devices, so one wrapper stands
			// for all of them.
			List<IDeviceProperty> b = ds.SelectMany(c=>c.Properties).Distinct().ToList();
			for (int i = 0; i < b.Count; i++) {
				IDeviceProperty p = b[i];
				bool found = false;
				foreach (GroupPropertyWrapper m in propertiesUnion) {
					if (m.Member.Equals(p)) {
						b[i] = m;
						found = true;
						m.Member = p;
						break;
					}
				}
				if(!found)
				{
					GroupPropertyWrapper newProperty = new GroupPropertyWrapper(p, this);
					b[i] = newProperty;
				}
			}
			propertiesUnion.Clear();
			propertiesUnion.AddRange(b);
		}
		
		/// <summary>
		/// Built from the union, so the GUI shows every property any device has.
		/// </summary>
		public ReadOnlyCollection<IGUIDeviceProperty> GUIProperties
		{
			get
			{
                return PropertiesUnion.Cast<IGUIDeviceProperty>().ToList().AsReadOnly();
			}
		}
		
		/// <summary>
		/// Returns null if there are no Devices in this Group!
		/// </summary>
		public IDevice this[string deviceID] 
		{
			get 
			{
                // Searches Devices, so devices in subgroups are found too; a missing ID also gives
                // null.
                return Devices.FirstOrDefault(c => c.ID.Equals(deviceID));
			}
		}
		
		#endregion

        #region Modify

        /// <returns>True if <paramref name="device"/> was not already in the Group and was added, false otherwise</returns>
        public bool addDevice(IDevice device) {
            // Null and disposed devices are rejected before the lock is taken.
            if (device == null)
                throw new ArgumentNullException("device");
            if (device.IsDisposed)
                throw new InvalidOperationException("Can't add a disposed Device: "+ device.Name);
            
            lock (_devicesAndGroups) {
                // Duplicates are refused, so a direct device member appears at most once in the
                // list.
                if (!_devicesAndGroups.Contains(device)) {
                    _devicesAndGroups.Add(device);
					// Events are hooked only after the add, inside the lock, so a device in the
					// list always has its handlers attached.
					AssignEvents(device, true);
					ReinitProperties();
                    return true;
                }
                return false;
            }
        }
        
        /// <returns>True if a Device was added, false otherwise.  Only those Devices that were added to this Group will be considered</returns>
        public bool addDevices(IEnumerable<IDevice> devices) {
            if (devices == null)
                throw new ArgumentNullException("devices");
            List<IDevice> ds;
            lock (_devicesAndGroups) {
                // Nulls and devices already present are skipped without error.
                ds = devices.NotNull().Where(c=>!_devicesAndGroups.Contains(c)).ToList();
                if (ds.Count > 0) {
                    // The disposal check comes before any change, so one disposed device means
                    // nothing from the batch is added.
                    if(ds.Any(c=>c.IsDisposed))
                        throw new InvalidOperationException("Can't add a disposed Device");
                    _devicesAndGroups.AddRange(ds);
                    foreach (IDevice d in ds) {
                        AssignEvents(d, true);
                    }
                    ReinitProperties();
                    return true;
                }
                return false;
            }
        }

		/// <summary>
		/// Always unhooks first, so registering twice never leaves doubled handlers; with register
		/// false it only unhooks.
		/// </summary>
		private void AssignEvents(IDevice d, bool register)
		{
			d.EnabledChanged -= deviceEnabledDelegate;
			d.SubDevicesChanged -= deviceSubDeviceChangedDelegate;
            d.DeregisterIntensityCallback(this);
			if(register)
			{
				d.EnabledChanged += deviceEnabledDelegate;
				d.SubDevicesChanged += deviceSubDeviceChangedDelegate;
                // The callback ignores its argument and returns this group's current Intensity.
                d.RegisterIntensityCallback(this, device => Intensity);
			}
		}

        /// <summary>
        /// Adds a Group to this Group.
        /// A temporary Group can only added to a non-temporary Group and vice versa.
        /// Nor disposed nor temporary Groups can't be added to a Temporary Group
        /// </summary>
        public void addGroup(IDeviceGroup group) {
            if (group == null)
                throw new ArgumentNullException("group");
            if (group.IsDisposed)
                throw new InvalidOperationException("Can't add a disposed Group: "+group.Name);
            
            // Only a temporary group may contain groups, and the group added must not itself be
            // temporary, so nesting is one level deep.
            if (!Temporary)
                throw new InvalidOperationException("Can't add a Group to a regular Group");
            if (group.Temporary)
                throw new InvalidOperationException("Can't add a Temporary Group to another Group");
            
            lock (_devicesAndGroups) {
                if (!_devicesAndGroups.Contains(group)) {
                    // Subgroups get no event hooks or intensity callback, unlike devices.
                    _devicesAndGroups.Add(group);
					ReinitProperties();
                }
            }
        }

	    public void AddDeviceOrGroup(IDeviceOrGroup deviceOrGroup) {
            if (deviceOrGroup == null)
                throw new ArgumentNullException("deviceOrGroup");
            // Dispatch is by runtime interface; anything else throws.
            if (deviceOrGroup is IDevice)
                addDevice((IDevice)deviceOrGroup);
            else if (deviceOrGroup is IDeviceGroup)
                addGroup((IDeviceGroup)deviceOrGroup);
            else
                throw new InvalidOperationException("Can't add something that is not an IDevice or an IDeviceGroup");
        }

	    public void AddDevicesAndGroups(IEnumerable<IDeviceOrGroup> devicesOrGroups) {
            if (devicesOrGroups == null)
                throw new ArgumentNullException("devicesOrGroups");
            // Adds one at a time, so an exception midway leaves the earlier items added.
            foreach (IDeviceOrGroup d in devicesOrGroups)
                AddDeviceOrGroup(d);
        }

        public void removeGroup(IDeviceGroup group) {
            if (group == null)
                throw new ArgumentNullException("group");
            
            lock (_devicesAndGroups) {
                // Removing a group that is not a member is a silent no-op.
                if (_devicesAndGroups.Contains(group)) {
                    if (_devicesAndGroups.Remove(group)) {
						ReinitProperties();
                    }
                }
            }
        }
		
        /// <returns>True if the given device was removed, false otherwise</returns>
        public bool removeDevice(IDevice device) {
            if (device == null)
                throw new ArgumentNullException("device");
            
            lock (_devicesAndGroups) {
                bool removed = _devicesAndGroups.Remove(device);
				// Unhooks even when the device was not a member, which is harmless because
				// removing a handler that was never added does nothing.
				AssignEvents(device, false);
                if(removed)
					ReinitProperties();
                return removed;
            }
        }
        
        /// <returns>True if any of the DevicesVertices removed, false otherwise</returns>
        public bool removeDevices(IEnumerable<IDevice> devices) {
            if (devices == null)
                throw new ArgumentNullException("devices");
            
            lock (_devicesAndGroups) {
                // Only current members are removed; the rest are ignored, and the result is false
                // if none matched.
                List<IDevice> ds = devices.Where(c=>_devicesAndGroups.Contains(c)).ToList();
                if (ds.Count > 0) {
                    _devicesAndGroups.RemoveRange(ds);
                    foreach(IDevice d in ds) {
						AssignEvents(d, false);
                    }
					ReinitProperties();
                    return true;
                } 
                return false;
            }
        }

        /// <summary>
        /// Replaces the given device with the given replacement without changing the order of the other Devices.<br />
        /// The Devices must implement <code>Equals</code> in order for this to work!
        /// </summary>
        /// <param name="device">device to replace</param>
        /// <param name="replacement">replacement</param>
        public bool replaceDevice(IDevice device, IDevice replacement) {
            if (device == null)
                throw new ArgumentNullException("device");
            if (replacement == null)
                throw new ArgumentNullException("replacement");
            if (replacement.IsDisposed)
                throw new InvalidOperationException("Can't replace with a disposed Device: "+ replacement.Name);
            
            lock (_devicesAndGroups) {
                // The index is taken before removal so the replacement lands where the old device
                // was.
                int index = _devicesAndGroups.IndexOf(device);
                if (index > -1) {
                    if (_devicesAndGroups.Remove(device)) {
                        // The insert happens while list events are suspended; the finally block
                        // resumes them even on the return inside try.
                        _devicesAndGroups.SuspendEvents();
                        try
                        {
							// Unhooks the old device the same way as AssignEvents(device, false),
							// then hooks the replacement the same way as AssignEvents(replacement,
							// true).
							device.EnabledChanged -= deviceEnabledDelegate;
							device.SubDevicesChanged -= deviceSubDeviceChangedDelegate;
                            device.DeregisterIntensityCallback(this);
                            _devicesAndGroups.Insert(index, replacement);
		                    replacement.EnabledChanged += deviceEnabledDelegate;
		                    replacement.SubDevicesChanged += deviceSubDeviceChangedDelegate;
                            replacement.RegisterIntensityCallback(this, d => Intensity);

		                    ReinitProperties();
							return true;
						}
                        finally
                        {
                            _devicesAndGroups.ResumeEvents();
                        }
                    }
                }
                return false;
            }
        }
        
        public void moveDevice(String deviceId, int destIndex) {
            if (deviceId == null)
                throw new ArgumentNullException("deviceId");
            
            lock (_devicesAndGroups) {
                // The indexer searches subgroups too, but Move acts on this group's own list.
                IDevice d = this[deviceId];
                if (d != null) {
                    // An out-of-range target is clamped to the end: with 5 members, -1 or 9
                    // becomes 5.
                    if(destIndex < 0 || destIndex > _devicesAndGroups.Count)
                        destIndex = _devicesAndGroups.Count;
                    _devicesAndGroups.Move(destIndex, d);
                }
            }
        }
        
        public void moveDevices(String[] deviceIds)
        {
            lock (_devicesAndGroups) 
            {
                // Null input becomes empty, and unknown IDs resolve to null and are dropped.
                var devices = deviceIds.NullToEmpty().Select( c=>this[c]).NotNull().ToArray();
                if(devices.NotEmpty()) 
                {
                    // The found devices are moved as a block to the front of the list.
                    _devicesAndGroups.MoveRange(0, devices);
                }
            }
        }
        #endregion

        #region Execute

        #region Procedures

		public bool executeProcedure(ProcedureMetadata procedure, IValueSource source, bool executeOnFreeze = true) 
		{
            bool flag = false;
			foreach (IDevice d in Devices) 
			{
				// |= does not short-circuit, so every device runs the procedure even after one
				// succeeds; the result is true if any device reported true.
				flag |= d.executeProcedure(procedure, source, executeOnFreeze);
			}
            return flag;
		}
		
        #endregion
        #endregion

        #region LookupableHelper

		/// <summary>
		/// Resolves a path split into segments, with pointer marking the next segment: none left
		/// returns the group itself, "DeviceProperty" or "Device" alone returns the whole list, and
		/// one more segment selects by ID.
		/// </summary>
		public object lookupDeviceGroup(string[] parts, int pointer) 
		{
			if (parts.Length == pointer)
				return this;
			
			if (parts[pointer].EqualsIgnoreCase("DeviceProperty", true)) 
			{
				if (parts.Length == pointer + 1)
					return GUIProperties;
				
				// Searches the union, so a property held by any one device can be addressed; the
				// remaining segments are passed on from pointer + 2.
				IDeviceProperty prop = PropertiesUnion.FirstOrDefault(c=>c.ID.Equals(parts[pointer + 1]));
				if (prop != null)
					return prop.lookupDeviceProperty(parts, pointer + 2);
				
			} else if (parts[pointer].EqualsIgnoreCase("Device", true)) {
				if (parts.Length == pointer + 1)
					return GUIDevices;

			    return Devices.Cast<IGUIDevice>().FirstOrDefault(d => d.ID.Equals(parts[pointer + 1]));
			}
			
			// An unknown keyword or property ID ends in null.
			return null;
		}
		
        #endregion

        /// <summary>
        /// Two groups are equal when their IDs are equal; this ID equality is what Contains and
        /// Remove on member lists rely on.
        /// </summary>
        public override bool Equals(object obj) {
            if (obj is IDeviceGroup)
                return ID.Equals(((IGUIDeviceOrGroup)(IDeviceGroup) obj).ID);
            return base.Equals(obj);
        }

        /// <summary>
        /// Kept consistent with Equals by hashing the same ID.
        /// </summary>
        public override int GetHashCode() {
            return ID.GetHashCode();
        }

        #region Saving

        public bool Dirty { get; protected set; }

        /// <summary>
        /// Writes the ID, every parameter as a child item, then the member references.
        /// </summary>
        void ILumosSaveable.saveToManagedTree(ManagedTreeItem item, LumosIOContext context)
        {
			item.setValue<string>("ID",ID);

            // Save all Parameters as Attributes 
			item.AddChildren(ParameterStoreUtil.SaveParameters(Parameters, getParameter));

	        DeviceGroupTools.SaveDevicesAndGroupsToManagedTree(item, DevicesAndGroups);
            
            // Dirty is cleared only on request and only after everything is written.
            if(context.ResetDirty)
                Dirty = false;
        }

        void ILumosSaveable.loadFromManagedTree(ManagedTreeItem item, LumosIOContext context) {
            // Parameters are applied by name; unknown names are logged and skipped rather than
            // failing the load.
            ParameterStoreUtil.LoadParameters(item.Children,
												(s,o) => {
													GroupParameter para = (GroupParameter) ((IParameterable<GroupParameter>) this).WithName(s, false);
													if (para != null)
														setParameter(para, o);
													else
														log.Debug("Unable to load Parameter \"{0}\" as Parameter was not found.", s);
												});
			 
            // Members are resolved through the DeviceManager by ID, so the referenced devices and
            // groups must be resolvable there when this group loads.
            IEnumerable<IDeviceOrGroup> devicesAndGroups = DeviceGroupTools.LoadDevicesAndGroupsFromManagedTree(item,
				                                                                                                c=>DeviceManager.getInstance().GetDeviceByID(c, context),
				                                                                                                c=>DeviceManager.getInstance().GetDeviceGroupByID(c, context));
            AddDevicesAndGroups(devicesAndGroups);
            
            // Comes last because setting parameters and adding members raise change events that
            // set Dirty again.
            if(context.ResetDirty)
                Dirty = false;
        }
        #endregion

		#region IParameterable<GroupParameter> Members
		
		#region Parameter
		
		/// <summary>
		/// Builds a new list on each call: the four built-ins first, then any non-null extras from
		/// subclasses.
		/// </summary>
		public List<GroupParameter> Parameters
		{
			get
			{
			    List<GroupParameter> l = new List<GroupParameter> {
			        new GroupParameter(GroupParameter.PARA_NAME, typeof (string)),
			        new GroupParameter(GroupParameter.PARA_GROUP_NUMBER, typeof (uint),
			            EGenericParameterOptions.UniquePositiveValue),
			        new GroupParameter(GroupParameter.PARA_GROUP_MASTER, typeof (bool)),
			        new GroupParameter(GroupParameter.PARA_GROUP_IMAGE, typeof (DeviceImage))
			    };

			    var paras = ParametersInternal;
				if (paras != null)
					l.AddRange(paras.NotNull());
				return l;
			}
		}
		
		/// <summary>
		/// List of all Parameters specific to this Device, must be overriden if a Device has more than the above Parameters.
		/// </summary>
		protected virtual IEnumerable<GroupParameter> ParametersInternal 
		{
			get 
			{
				return null;
			}
		}
		
		/// <summary>
		/// Dispatches on the parameter's name, so any GroupParameter with a matching name works,
		/// not just the instances from Parameters.
		/// </summary>
		public object getParameter(GroupParameter parameter) 
		{		
			if(parameter == null)
				throw new ArgumentNullException("parameter");
			
			string pName = parameter.Name;
			
			if(pName.Equals(GroupParameter.PARA_NAME))
				return Name;
			if(pName.Equals(GroupParameter.PARA_GROUP_NUMBER))
				return Number;
			if(pName.Equals(GroupParameter.PARA_GROUP_MASTER))
				return GroupMaster;
			if(pName.Equals(GroupParameter.PARA_GROUP_IMAGE))
				return Image;
			
			return getParameterInternal(parameter);
		}
		
		protected virtual object getParameterInternal(GroupParameter parameter)
		{			
			return null;
		}
		
		public bool testParameter(GroupParameter parameter, object value) 
		{
			if(parameter == null)
				throw new ArgumentNullException("parameter");
			
			string pName = parameter.Name;
			
			// A name must be a non-blank string; non-strings become null through the as cast and
			// fail.
			if(pName.Equals(GroupParameter.PARA_NAME))
				return !string.IsNullOrWhiteSpace(value as string);
			if(pName.Equals(GroupParameter.PARA_GROUP_NUMBER))
			{
				// 0 or a value that cannot be converted is rejected; a number held by another
				// group throws instead of returning false.
				uint? gnum = value.TryConvertToUInt32();
				if(gnum == null || gnum == 0)
					return false;
				// Passing this group's own ID lets it keep its current number.
				if(DeviceManager.getInstance().IsGroupNumberUnique(gnum.Value, this.ID))
					return true;
				
				IDeviceGroup idg =  DeviceManager.getInstance().GetDeviceGroupByGroupNumber(gnum.Value);
				throw new ArgumentException(pName +" is already in use by "+ idg.Name + "!");
			}
			if(pName.Equals(GroupParameter.PARA_GROUP_MASTER))
				return value is bool;
			
			// The image is not checked here and falls through; the base implementation accepts it.
			return testParameterInternal(parameter, value);
		}
		
		protected virtual bool testParameterInternal(GroupParameter parameter, object value)
		{			
			return true;
		}
		
		/// <summary>
		/// Casts unbox directly, so the value must already be of the parameter's exact type, such
		/// as a boxed uint for the group number.
		/// </summary>
		public bool setParameter(GroupParameter parameter, object value) 
		{
			if(parameter == null)
				throw new ArgumentNullException("parameter");
			
			string pName = parameter.Name;
			bool found = false;
			
			if((found = pName.Equals(GroupParameter.PARA_NAME)))
				Name = (string)value;
			else if((found = pName.Equals(GroupParameter.PARA_GROUP_NUMBER)))
				Number = (uint)value;
			else if((found = pName.Equals(GroupParameter.PARA_GROUP_MASTER)))
				GroupMaster = (bool)value;
			else if((found = pName.Equals(GroupParameter.PARA_GROUP_IMAGE)))
				Image = (DeviceImage)value;
			
			// The parameter event fires whenever the name matched, even if the setter ignored or
			// skipped the value.
			if(found)
            {
                OnPropertyChanged(new ParameterChangedEventArgs("Parameter", parameter, value));
                return true;
            }
            
			if(setParameterInternal(parameter, value))
            {
                OnPropertyChanged(new ParameterChangedEventArgs("Parameter", parameter, value));
                return true;
            }
            return false;
		}
		
		protected virtual bool setParameterInternal(GroupParameter parameter, object value)
		{
			return false;
		}
		
		#endregion

		#endregion

        #region ITempHighlight Members

        public void highlight(IMixerRegister targetRegister) {
            // Assumes every member device also implements IHighlightable; the cast fails
            // otherwise.
            foreach (IDevice device in Devices)
                ((IHighlightable)device).highlight(targetRegister);
        }

        #endregion
		
        #region Object overrides

        public override string ToString() {
            if (Temporary)
                return String.Format("Temporary DeviceGroup: {0}, ID: {1}", Name, ID);
            return String.Format("DeviceGroup: {0}, ID: {1}", Name, ID);
        }
		
        #endregion

		public event PropertyChangedEvent PropertyChanged;
		
		/// <summary>
		/// Every change notification marks the group Dirty before listeners run.
		/// </summary>
		protected virtual void OnPropertyChanged(PropertyChangedEventArgs args)
		{
			Dirty = true;
			if(PropertyChanged != null)
				PropertyChanged(this, args);
		}

		public event EventHandler Disposed;

        protected override void DisposeHook (bool disposing)
		{
			base.DisposeHook(disposing);

            if(disposeLog.IsDebugEnabled)
            {
            	StackTrace st = new StackTrace(true);
            	disposeLog.Debug("DeviceGroup \"{0}\", ID \"{1}\" disposed. Trace: {2}", Name, ID, st);
            }

			// Devices are unhooked from a snapshot before the list is cleared, so none keeps a
			// callback into this group.
			DevicesAndGroups.OfType<IDevice>().ForEach(c => AssignEvents(c, false));

			lock (_devicesAndGroups) 
			{
				_devicesAndGroups.Clear();
			}

			// Subscribers are told only after the members are released.
			if(Disposed != null)
				Disposed(this, EventArgs.Empty);
		}

	    /// <summary>
	    /// For Compatibility Reasons with IDevice
	    /// </summary>
	    public double Intensity {
	        get {
	            // Multiplies all registered factors, starting from 1 for none: callbacks returning
	            // 0.5 and 0.8 give 0.4.
	            lock (_intensityCallbacks) {
	                if (_intensityCallbacks.Empty())
	                    return 1d;

	                double intensity = 1d;
	                foreach (Func<IDeviceOrGroup, double> func in _intensityCallbacks.Values)
	                    intensity *= func(this);
	                return intensity;
	            }
	        }
	    }

	    public void RegisterIntensityCallback(object key, Func<IDeviceOrGroup, double> callback) {
	        if (key == null)
	            throw new ArgumentNullException("key");
	        if (callback == null)
	            throw new ArgumentNullException("callback");
	        lock (_intensityCallbacks) {
	            // The indexer replaces any existing entry for the key instead of throwing as Add
	            // would.
	            _intensityCallbacks[key] = callback;
	        }
	    }

	    public void DeregisterIntensityCallback(object key) {
	        if (key == null)
	            throw new ArgumentNullException("key");
	        lock (_intensityCallbacks) {
	            // Removing an unknown key is a no-op.
	            _intensityCallbacks.Remove(key);
	        }
	    }
	}
}
