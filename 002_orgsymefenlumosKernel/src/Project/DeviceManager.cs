/*
 * Keeps the project's devices and device groups, creates them through registered factories and
 * group types, and tracks the selected groups of each GUI session, where the first group in a
 * session's list is its current selection. Devices and groups live in project resources. Their add
 * and remove events, handled only for the current project, drive setup and teardown: baseline
 * scene push, DMX address cleanup, electricity registration, blackout and change messages. Mixer
 * registers carry the device baselines, the blackout and the global fog, heat and cool output. A
 * background thread switches fog on and off in fixed periods while a fog level is set.
 * IManager.initialize must run before anything else, since it creates the registers and both
 * resources.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using org.symefen.lumos.Kernel.Resource;
using org.symefen.lumos.Kernel.Settings;
using LumosLIB.Kernel.Devices;
using LumosLIB.Kernel.Log;
using LumosLIB.Tools;
using LumosLIB.Tools.I18n;
using org.symefen.lumos.Kernel.HAL;
using org.symefen.lumos.Kernel.Messaging;
using org.symefen.lumos.Kernel.Exceptions;
using org.symefen.lumos.Kernel.Messaging.Message;
using org.symefen.lumos.Kernel.DeviceProperties;
using org.symefen.lumos.Kernel.DeviceProperties.Base;
using org.symefen.lumos.Kernel.DeviceProperties.SubProperties;
using org.symefen.lumos.Kernel.Devices;
using org.symefen.lumos.Kernel.Devices.Factory;
using org.symefen.lumos.Kernel.DMX;
using org.symefen.lumos.Kernel.Mixer;
using org.symefen.lumos.Kernel.Mixer.Register;
using org.symefen.lumos.Kernel.GUISession;
using org.symefen.lumos.Kernel.Scene.Fade;
using org.symefen.lumos.Kernel.Messaging.Producer;
using org.symefen.lumos.Kernel.Run;
using org.symefen.lumos.Kernel.Scene;
using org.symefen.lumos.Kernel.Scene.Entry;
using org.symefen.lumos.Kernel.Scene.Entry.Factory;
using org.symefen.lumos.Kernel.Misc;
using org.symefen.lumos.Kernel.Naming;
using org.symefen.lumos.Kernel.Electricity;


namespace org.symefen.lumos.Kernel.Project {
	
	/// @brief The DeviceManager, module for managing devices
	public sealed class DeviceManager : AbstractManagerAndService, IDeviceManager, IGUIDeviceManager, ILumosProjectManager, ILumosManager, IManager, IMessageProducer, IMixerUser, IValueSource, IProjectResourceUser<IDevice>, IProjectResourceUser<IDeviceGroup> {

		#region Fields

		/// <summary>
		/// Length in milliseconds of one fog cycle; a fog level sets how much of this period fog is
		/// on, e.g. LIGHT1 gives 20000 / 5 = 4000 ms on and 16000 ms off.
		/// </summary>
		private const int FOG_CONTROL_PERIOD = 20000; // in ms
		/// <summary>
		/// Sleep step in milliseconds of the fog thread; after each step the thread checks whether
		/// the fog level changed, so a new level ends the running cycle within about this time.
		/// </summary>
		private const int FOG_CONTROL_INTERVAL = 10; // in ms

		/// <summary>
		/// Created eagerly; the private constructor keeps other code from making a second instance,
		/// and getInstance hands this one out.
		/// </summary>
		private static readonly DeviceManager instance = new DeviceManager();

		/// <summary>
		/// Created in IManager.initialize through the project manager; its add and remove events
		/// run OnDeviceAdded and OnDeviceRemoved for the current project. createNewDevice adds only
		/// devices that are not sub-devices.
		/// </summary>
		private IProjectResource<IDevice> devices;
		private IProjectResource<IDeviceGroup> deviceGroups;

		/// <summary>
		/// Maps each factory's list of type names to that factory; registerDeviceFactory keeps
		/// every type name in at most one key. The dictionary also serves as the lock for all
		/// factory access.
		/// </summary>
		private readonly Dictionary<ReadOnlyCollection<string>, IDeviceFactory> registeredDeviceFactorys = new Dictionary<ReadOnlyCollection<string>, IDeviceFactory>();
		/// <summary>
		/// Maps a group type name, as written into saved group items, to the class created on load;
		/// each class has a public (string, bool) constructor.
		/// </summary>
		private readonly Dictionary<string, Type> registeredDeviceGroups = new Dictionary<string, Type>();

		/// <summary>
		/// Per session name, that session's selected groups, with index 0 as the current selection.
		/// Lock the dictionary to fetch a list, then lock the list itself to read or change it.
		/// </summary>
		private readonly Dictionary<string, List<IDeviceGroup>> selectedDeviceGroups = new Dictionary<string, List<IDeviceGroup>>();

		/// <summary>
		/// Lowest-priority register, holding each device's initialization scene so every device has
		/// a baseline under all other output.
		/// </summary>
		private IMixerRegister deviceManagerMixerRegister;

		/// <summary>
		/// Registers for global fog, heat and cool output; created on project load and disposed on
		/// close, so they are null outside a loaded project and the pushes check for that.
		/// </summary>
		private IMixerRegister _fogDevicesMixerRegister;
		private IMixerRegister _heatDevicesMixerRegister;
		private IMixerRegister _coolDevicesMixerRegister;

		/// <summary>
		/// Non-null only while Blackout is on; every device writes its blackout values into it.
		/// </summary>
		private IMixerRegister _blackoutRegister;

		/// <summary>
		/// Runs FogControlThreadRun repeatedly; the thread waits on fogControlThreadLocker while no
		/// fog level is set.
		/// </summary>
		private ILumosRunable fogControlThread;
		private readonly object fogControlThreadLocker = new object();
		/// <summary>
		/// -1 means the fog thread is idle and waiting, 0 means fog was stopped and the thread has
		/// not yet gone back to waiting, and a positive value is the fog-on time in ms per period.
		/// SetFogControlState writes it; the fog thread reads it and resets it to -1.
		/// </summary>
		private int fogControlFogDuration = -1;

		/// <summary>
		/// Derives a group ID from a list of member IDs; createSelectedDeviceGroup and the
		/// temporary load path look a group up by this ID before creating a new one.
		/// </summary>
		private readonly SelectedDeviceGroupIDGenerator _idGenerator = new SelectedDeviceGroupIDGenerator();

		/// <summary>
		/// Last state applied by the fog, heat and cool setters; a call repeating the same state
		/// returns at once.
		/// </summary>
		private EFogControlState _fogStateBackup;
		private bool _heatStateBackup;
		private bool _coolStateBackup;

		#endregion

		private DeviceManager() {
		}

		public static IDeviceManager getInstance() {
			return instance;
		}

		#region Events

		public event LumosMessageEvent SelectedDeviceGroupChanged;
		public event LumosMessageEvent DeviceChanged;
		public event LumosMessageEvent SubDeviceChanged;
		public event LumosMessageEvent DeviceGroupChanged;
		public event EventHandler<DeviceEventArgs> DeviceAdded;
		public event EventHandler<DeviceEventArgs> DeviceRemoved;
		public event EventHandler BlackoutChanged;

		#endregion

		#region Properties

		/// <summary>
		/// Passed by reference into every scene push to the fog, heat or cool register.
		/// </summary>
		private HALTimestamp fogTimestamp = new HALTimestamp(0);
		private HALTimestamp heatTimestamp = new HALTimestamp(0);
		private HALTimestamp coolTimestamp = new HALTimestamp(0);

		private bool _blackout;
		/// <summary>
		/// Turning on creates the blackout register at priority 2000 and lets every device write
		/// into it; turning off disposes it, which drops that output. Setting the current value
		/// again does nothing and raises no event.
		/// </summary>
		public bool Blackout {
			get { return _blackout; }
			set {
				if (_blackout == value) return;
				// Any old register is disposed first, so a toggle never leaves a stale blackout
				// register behind.
				_blackoutRegister?.Dispose();
				_blackoutRegister = null;
				if (!_blackout && value) {
					_blackoutRegister = SYMEFENMixer.getInstance().getRegister("BlackoutRegister", this);
					_blackoutRegister.UseIntensity = false;
					_blackoutRegister.Priority = 2000;
					// Devices added, or given sub-devices, while blackout is on write into this
					// register too, in OnDeviceAdded and AddSubDeviceToDevice.
					Devices.ForEach(c => c.blackout(_blackoutRegister));
				}
				_blackout = value;
				BlackoutChanged?.Invoke(this, EventArgs.Empty);
			}
		}
		/// <summary>
		/// Passes straight through to the DMX output universe, so the flag is shared with every
		/// other user of that universe.
		/// </summary>
		public bool Freeze {
			get { return DMXOutputUniverse.getInstance().DMXOutputFreezed; }
			set { DMXOutputUniverse.getInstance().DMXOutputFreezed = value; }
		}
		/// <summary>
		/// Each read builds a new list, so callers can enumerate while devices or groups are added
		/// or removed.
		/// </summary>
		public IEnumerable<IDevice> Devices => devices.ToList();
		public IEnumerable<IDeviceGroup> DeviceGroups => deviceGroups.ToList();
		public ReadOnlyCollection<IGUIDevice> GUIDevices => Devices.Cast<IGUIDevice>().ToList().AsReadOnly();
		public ReadOnlyCollection<IGUIDeviceGroup> GUIDeviceGroups => DeviceGroups.Cast<IGUIDeviceGroup>().ToList().AsReadOnly();
		/// <summary>
		/// Union of the devices offered by all registered factories, copied under the factory lock.
		/// </summary>
		public ReadOnlyCollection<DeviceMetadata> AvailableDevices {
			get {
				lock (registeredDeviceFactorys) {
					return
						registeredDeviceFactorys.Values.SelectMany(c => c.AvailableDevices)
							.ToList()
							.AsReadOnly();
				}
			}
		}
		/// <summary>
		/// Names each factory reports as failed; a factory that reports null adds nothing.
		/// </summary>
		public ReadOnlyCollection<string> ErrorDevices {
			get {
				lock (registeredDeviceFactorys) {
					return
						registeredDeviceFactorys.Values.SelectMany(c => c.ErrorDevices.NullToEmpty())
							.ToList()
							.AsReadOnly();
				}
			}
		}
		/// <summary>
		/// Marks this manager as a system user of the mixer.
		/// </summary>
		bool IMixerUser.IsSystemUser => true;
		string IMessageProducer.ProducerID => "DeviceManager";
		/// <summary>
		/// Manager types this manager declares as dependencies; a new list is built on each read.
		/// </summary>
		ReadOnlyCollection<Type> IManager.ManagerDependencies {
			get {
				List<Type> _dependencies = new List<Type>();
				_dependencies.Add(typeof(NamingManager));
				_dependencies.Add(typeof(CacheManager));
				_dependencies.Add(typeof(MessageManager));
				_dependencies.Add(typeof(org.symefen.lumos.Kernel.HAL.Handler.HandlerFactory));
				_dependencies.Add(typeof(ResourceManager));
				_dependencies.Add(typeof(SYMEFENMixer));
				_dependencies.Add(typeof(ProjectManager));
				_dependencies.Add(typeof(ThreadManager));
				_dependencies.Add(typeof(org.symefen.lumos.Kernel.HAL.Lists.ItemListManager));
				_dependencies.Add(typeof(SettingsManager));
				_dependencies.Add(typeof(ElectricityManager));
				return _dependencies.AsReadOnly();
			}
		}

		/// <summary>
		/// As a value source it uses the producer ID, is named "System" and is active only while
		/// the manager is initialized.
		/// </summary>
		string IValueSource.SourceID => ((IMessageProducer)this).ProducerID;
		string IValueSource.Name => "System";
		bool IValueSource.Active => IsInitialized;
		bool IManager.IsInitialized => base.IsInitialized;
		/// <summary>
		/// The project load calls this manager after containers; Dirty is always false, so this
		/// manager never marks a project as changed.
		/// </summary>
		ELoadTime ILumosProjectManager.LoadTime => ELoadTime.AFTER_CONTAINERS;
		bool ILumosProjectManager.Dirty => false;

		#endregion

		#region IDeviceManager implementation

		/// <summary>
		/// Throws if any of the factory's type names is already served by a registered factory, so
		/// each type name maps to one factory. The factory's own name list becomes the key.
		/// </summary>
		public void registerDeviceFactory(IDeviceFactory factory) {
			if (factory == null) {
				throw new ArgumentNullException(nameof(factory));
			}
			lock (registeredDeviceFactorys) {
				foreach (string typeName in factory.DeviceTypeNames) {
					if (registeredDeviceFactorys.Keys.Any(s => s.Contains(typeName))) {
						throw new AlreadyRegisteredException("A Factory for the Typename " + typeName +
														   " is already registered.");
					}
				}
				// Dictionary keys compare by reference, so this adds a new entry unless the very
				// same list object was registered before.
				registeredDeviceFactorys[factory.DeviceTypeNames] = factory;
				log.Debug("Registered DeviceFactory for \"{0}\". Currently provides {1} Devices!",
					factory.DeviceTypeNames.Implode("\", \"", false), factory.AvailableDevices.Count);
			}
		}
		/// <summary>
		/// Overload taking the group type as a type argument.
		/// </summary>
		public void registerDeviceGroupType<T>(string name) where T : IDeviceGroup {
			registerDeviceGroupType(typeof(T), name);
		}
		/// <summary>
		/// Accepts only a concrete class implementing IDeviceGroup with a public (string, bool)
		/// constructor, since loadDeviceGroupFromManagedTree creates groups through that
		/// constructor with Activator. Registering again under the same name replaces the earlier
		/// type.
		/// </summary>
		public void registerDeviceGroupType(Type t, string name) {
			if (t == null) {
				throw new ArgumentNullException(nameof(t));
			}
			if (string.IsNullOrEmpty(name)) {
				throw new ArgumentNullException(nameof(name));
			}
			lock (registeredDeviceGroups) {
				if (!t.IsClass) {
					throw new WrongValueTypeException("The Type " + t + " is no Class");
				}
				if (t.IsAbstract) {
					throw new WrongValueTypeException("The Type " + t + " is Abstract");
				}
				if (!t.implementsInterface(typeof(IDeviceGroup))) {
					throw new WrongValueTypeException("The Type " + t + " doesn't implement the IDevice Interface");
				}
				if (!t.hasPublicConstructorWithTypes(typeof(string), typeof(bool))) {
					throw new WrongValueTypeException("The Type " + t + " doesn't have a public Constructor (string, bool)");
				}
				registeredDeviceGroups[name] = t;
			}
		}

		#region Devices

		/// @brief Creates a new Device of the given Model
		///
		/// @param data: The DeviceData
		public IDevice createNewDevice(DeviceMetadata data) {
			return createNewDevice(data, null);
		}
		/// <summary>
		/// Asks the factory for the metadata's type to build the device. A top-level device gets
		/// the lowest unused number from 1 upward and is added to the device resource; a sub-device
		/// gets number 0 and is not added. Returns null when no factory serves the type, the
		/// factory returns null, or creation throws.
		/// </summary>
		public IDevice createNewDevice(DeviceMetadata data, IDevice parentDevice) {
			Stopwatch timer = Stopwatch.StartNew();
			uint newNumber = 1;
			bool success = false;
			IDevice result = null;
			try
			{
				var factory = getDeviceFactoryByTypename(data.Type);
				if (factory != null)
				{
					result = factory.createNewInstance(data, parentDevice);
					if (result != null)
					{
						if (!result.IsSubDevice)
						{
							// Smallest free number among top-level devices, e.g. used numbers {1,
							// 2, 4} give 3.
							var usedNumbers = UsedDeviceNumbers();
							while (usedNumbers.Contains(newNumber))
							{
								newNumber++;
							}
							result.Number = newNumber;
						}
						else
						{
							result.Number = 0;
						}
						// addDevice returns false for a device already present, which only
						// suppresses the success log; the device is still returned.
						success = result.IsSubDevice || addDevice(result);
						return result;
					}
					log.Warn("Device Factory {0} didn't create a new Device!", factory.GetType().Name);
				}
				return null;
			}
			catch (XmlParseException)  // quietly rethrow
			{
				// Parse errors reach the caller unlogged; every other exception is logged and
				// turns into a null result.
				throw;
			}
			catch (Exception e)
			{
				log.Error("Exception when creating Device: {0}", e.Message);
				log.Debug(string.Empty, e);
				// Takes out a device already created before the failure, so no half-built device
				// stays in the project.
				if (result != null) removeDevice(result);
				return null;
			}
			finally
			{
				timer.Stop();
				// Logged only for a device that was created; elapsed time is in microseconds.
				if (success) log.Debug("Created new Device {0}, Number: {2} in {1} us", data.Model, timer.ElapsedMicroSeconds(), newNumber);
			}
		}

		/// <summary>
		/// Attaches an existing device as a sub-device and initializes it. If the parent is already
		/// initialized, its baseline scene is pushed again to cover the new sub-device and a change
		/// message goes out; a parent not yet initialized gets neither.
		/// </summary>
		public void AddSubDeviceToDevice(IDevice subDevice, IDevice toDevice) {
			if (subDevice == null) throw new ArgumentNullException(nameof(subDevice));
			if (toDevice == null) throw new ArgumentNullException(nameof(toDevice));
			
			toDevice.AddSubDevice(subDevice);
			subDevice.initialize();

			if (toDevice.Initialized) {
				ReinitDeviceBaseline(toDevice);
			}

			if (Blackout)
				toDevice.blackout(_blackoutRegister);

			// DMX sub-devices have their old address values cleared on an address change, just
			// like top-level devices.
			if (subDevice is DMXDevice)
				((DMXDevice)subDevice).DMXAddressesChanged += DeviceManager_DMXAddressesChanged;

			if (toDevice.Initialized) {
				OnSubDeviceChanged(new SubDeviceChangedMessage(subDevice.ID, toDevice.ID, AbstractChangedMessage.EChangeType.ADDED));
			}
		}
		/// <summary>
		/// Swaps the device in every permanent group and in every session's selected groups; the
		/// device list itself is left alone. Always returns true.
		/// </summary>
		public bool ReplaceDevice(IDevice device, IDevice replacement) {
			if (device == null) throw new ArgumentNullException(nameof(device));
			if (replacement == null) throw new ArgumentNullException(nameof(replacement));
			log.Debug("Replacing Device: {0} => {1}", device.Name, replacement.Name);
			// Replace in Device Groups
			foreach (var group in DeviceGroups) {
				if (group.replaceDevice(device, replacement)) {
					log.Debug("Replaced Device {0} in Group {1}", device.Name, group.Name);
				}
			}
			// Replace in Selected Device Groups
			lock (selectedDeviceGroups) {
				foreach (var selectedDeviceGroupsPerSession in selectedDeviceGroups) {
					lock (selectedDeviceGroupsPerSession.Value) {
						// Walks each session's list from the end, under the same
						// dictionary-then-list locks as the removal paths.
						for (int selectedDeviceGroupIndex = selectedDeviceGroupsPerSession.Value.Count - 1; selectedDeviceGroupIndex >= 0; selectedDeviceGroupIndex--) {
							var selectedDeviceGroup = selectedDeviceGroupsPerSession.Value[selectedDeviceGroupIndex];
							if (selectedDeviceGroup.replaceDevice(device, replacement)) {
								log.Debug("Replaced Device {0} in SelectedDeviceGroup {1}", device.Name, selectedDeviceGroup.Name);
								// The group's members changed, so its ID goes to the generator's
								// blacklist.
								_idGenerator.BlacklistDeviceGroupID(selectedDeviceGroup.ID);
							}
						}
					}
				}
			}
			log.Debug("Replaced Device: {0} => {1}", device.Name, replacement.Name);
			return true;
		}
		/// <summary>
		/// Checks top-level devices only; devices with listed IDs are skipped, so a device can keep
		/// its own number when checked against itself.
		/// </summary>
		public bool IsDeviceNumberUnique(uint number, params string[] excludedDevices) {
			return GetDevicesExcluded(false, excludedDevices).All(c => c.Number != number);
		}
		/// <summary>
		/// Top-level devices only; createNewDevice uses this set to pick the next free number.
		/// </summary>
		public HashSet<uint> UsedDeviceNumbers(params string[] excludedDevices) {
			return GetDevicesExcluded(false, excludedDevices).Select(c => c.Number).ToHashSet();
		}
		/// <summary>
		/// One excluded ID is compared directly, while several are first put into a HashSet.
		/// Sub-devices are added only on request, as for the DMX address check.
		/// </summary>
		private IEnumerable<IDevice> GetDevicesExcluded(bool includeSubDevices, params string[] excludedDevices) {
			IEnumerable<IDevice> allDevices = devices.Items;
			if (includeSubDevices) {
				allDevices = allDevices.Concat(devices.Items.SelectMany(c => c.SubDevices));
			}
			if (excludedDevices?.Length > 0) {
				if (excludedDevices.Length == 1) {
					allDevices = allDevices.Where(c => !c.ID.Equals(excludedDevices[0]));
				} else {
					var excludedSet = excludedDevices.NotNull().ToHashSet();
					allDevices = allDevices.Where(c => !excludedSet.Contains(c.ID));
				}
			}

			return allDevices;
		}
		/// <summary>
		/// Adding to the resource raises its ItemAdded event, which runs OnDeviceAdded for the
		/// current project. Returns false for a device already held.
		/// </summary>
		private bool addDevice(IDevice device) {
			lock (devices) {
				if (devices.Contains(device) == false) {
					devices.Add(device);
					log.Debug("Added Device {0}", device.Name);
					return true;
				}
				return false;
			}
		}

		/// <summary>
		/// Runs for each device added to the current project: initializes it, pushes its baseline
		/// scene, hooks DMX address changes, registers an electricity consumer and applies an
		/// active blackout, then raises the ADDED message and DeviceAdded.
		/// </summary>
		private void OnDeviceAdded(IDevice d) {
			d.initialize();
			ReinitDeviceBaseline(d);
			DMXDevice dmxDevice = d as DMXDevice;
			if (dmxDevice != null) {
				dmxDevice.DMXAddressesChanged += DeviceManager_DMXAddressesChanged;
			}
			IElectricityConsumer elConsumer = d as IElectricityConsumer;
			if (elConsumer != null) {
				ElectricityManager.getInstance().registerConsumer(elConsumer);
			}
			if (Blackout)
				d.blackout(_blackoutRegister);
			OnDeviceChanged(new DeviceChangedMessage(d.ID, AbstractChangedMessage.EChangeType.ADDED));
			DeviceAdded?.Invoke(getInstance(), new DeviceEventArgs(d));
		}

		private void OnDeviceChanged(DeviceChangedMessage m) {
			DeviceChanged?.Invoke(m);
		}
		private void OnDeviceGroupAdded(IDeviceGroup g) {
			OnDeviceGroupChanged(new DeviceGroupChangedMessage(g.ID, AbstractChangedMessage.EChangeType.ADDED));
		}
		private void OnDeviceGroupChanged(DeviceGroupChangedMessage m)
		{
			DeviceGroupChanged?.Invoke(m);
		}
		private void OnSubDeviceChanged(SubDeviceChangedMessage m) {
			SubDeviceChanged?.Invoke(m);
		}
		private void OnSelectedDeviceGroupChanged(SelectedDeviceGroupChangeMessage m) {
			SelectedDeviceGroupChanged?.Invoke(m);
		}
		/// <summary>
		/// On an address change, clears the values of old addresses that are no longer in use,
		/// keeping the new ones.
		/// </summary>
		private void DeviceManager_DMXAddressesChanged(object sender, DMXAddressChangedEventArgs e) {
			DMXDevice device = (DMXDevice)sender;
			RemoveDeviceDMXValues(device, e.OldDMXAddress, e.NewDMXAddress);
		}

		/// <summary>
		/// A sub-device is removed only from its parent. A top-level device loses its sub-devices
		/// first and then leaves the resource, whose ItemRemoved event runs OnDeviceRemoved.
		/// Returns false if the device was not held.
		/// </summary>
		public bool removeDevice(IDevice device) {
			if (device.ParentDevice != null) {
				if (device.ParentDevice.RemoveSubDevice(device)) {
					OnSubDeviceRemoved(device);
					return true;
				}
				return false;
			}
			// Copied to a list because each removal changes the parent's sub-device collection.
			foreach (var subDevice in device.SubDevices.ToList()) {
				removeDevice(subDevice);
			}
			lock (devices) {
				if (devices.Remove(device) == true) {
					log.Info("Removed Device {0}", device.Name);
					return true;
				}
				return false;
			}
		}
		/// <summary>
		/// Clears output on every address in the device's old ranges that no other DMX device or
		/// sub-device uses. Example: a 4-channel device moving from 10 to 12 reserves 12 to 15, so
		/// only 10 and 11 are cleared; on removal newAddress is null and the whole old range is
		/// checked.
		/// </summary>
		private void RemoveDeviceDMXValues(DMXDevice device, DMXAddress address, DMXAddress? newAddress) {
			// Enumerable.Range(a, count) covers a to a + count - 1 for each start address of each
			// other device.
			var usedAddresses = GetDevicesExcluded(true, device.ID)
					.OfType<DMXDevice>()
					.SelectMany(c => c.DMXStartAddress.Adresses.SelectMany(a => Enumerable.Range(a, c.DMXAddressCount)))
					.ToHashSet();
			if (newAddress != null) {
				usedAddresses.AddRange(newAddress.Value.Adresses.SelectMany(a => Enumerable.Range(a, device.DMXAddressCount)));
			}
			foreach (var adr in address.Adresses) {
				for (int i = adr; i < adr + device.DMXAddressCount; i++) {
					if (!usedAddresses.Contains(i)) DMXOutputUniverse.getInstance().removeAllValues(i);
				}
			}
		}
		/// <summary>
		/// The initialization scene goes into the lowest-priority register, so any other register
		/// overrides it.
		/// </summary>
		private void ReinitDeviceBaseline(IDevice device) {
			IScene initScene = DeviceTools.CreateInitializationScene(device);
			FadeTools.PushSceneInRegister(deviceManagerMixerRegister, initScene);
		}
		/// <summary>
		/// Runs for each device removed from the current project: releases its DMX output and
		/// electricity registration, shuts it down and takes it out of all groups. Selected groups
		/// left empty are dropped. Their message is collected only when the dropped group was a
		/// session's current selection, and it is raised after the locks are released.
		/// </summary>
		private void OnDeviceRemoved(IDevice d) {
			OnDMXDeviceRemoved(d as DMXDevice);
			IElectricityConsumer elConsumer = d as IElectricityConsumer;
			if (elConsumer != null) {
				ElectricityManager.getInstance().deregisterConsumer(elConsumer);
			}
			d.shutdown();
			log.Debug("Removing Device: {0}", d.Name);
			foreach (var group in DeviceGroups) {
				if (group.removeDevice(d)) {
					log.Debug("Removed Device {0} from Group {1} due to deletion of Device", d.Name, group.Name);
				}
			}
			var changedSelectedGroups = new List<SelectedDeviceGroupChangeMessage>();
			lock (selectedDeviceGroups) {
				foreach (var selectedDeviceGroupPerSession in selectedDeviceGroups) {
					// This local is one session's list, not the field of the same name.
					var selectedDeviceGroups = selectedDeviceGroupPerSession.Value;
					lock (selectedDeviceGroups)
					{
						for (int selectedDeviceGroupIndex = selectedDeviceGroups.Count - 1; selectedDeviceGroupIndex >= 0;
							 selectedDeviceGroupIndex--)
						{
							var selectedDeviceGroup = selectedDeviceGroups[selectedDeviceGroupIndex];
							if (selectedDeviceGroup.removeDevice(d))
							{
								log.Debug("Removed Device {0} from Selected Group {1} due to deletion of Device", d.Name,
									selectedDeviceGroup.Name);
								if (selectedDeviceGroup.Devices.Count == 0)
								{
									// Index 0 is the current selection, so only then does the
									// session see a change.
									bool wasSelected = selectedDeviceGroups.Remove(selectedDeviceGroup) &&
													   selectedDeviceGroupIndex == 0;
									if (wasSelected) changedSelectedGroups.Add(
										new SelectedDeviceGroupChangeMessage(
											selectedDeviceGroupPerSession.Key, selectedDeviceGroup.ID,
											AbstractChangedMessage.EChangeType.REMOVED));
								}
							}
						}
					}
				}
			}
			changedSelectedGroups.ForEach(OnSelectedDeviceGroupChanged);
			OnDeviceChanged(new DeviceChangedMessage(d.ID, AbstractChangedMessage.EChangeType.REMOVED));
			DeviceRemoved?.Invoke(getInstance(), new DeviceEventArgs(d));
		}

		/// <summary>
		/// A sub-device only releases its DMX output, shuts down and raises a sub-device message;
		/// groups and electricity registration are not touched.
		/// </summary>
		private void OnSubDeviceRemoved(IDevice d) {
			OnDMXDeviceRemoved(d as DMXDevice);
			d.shutdown();
			OnSubDeviceChanged(new SubDeviceChangedMessage(d.ID, d.ParentDevice.ID, AbstractChangedMessage.EChangeType.REMOVED));
		}

		/// <summary>
		/// Null for non-DMX devices, which skip this. Otherwise unhooks the address handler and
		/// clears every address the device used that no other device uses.
		/// </summary>
		private void OnDMXDeviceRemoved(DMXDevice d) {
			if (d != null) {
				d.DMXAddressesChanged -= DeviceManager_DMXAddressesChanged;
				RemoveDeviceDMXValues(d, d.DMXStartAddress, null);
			}
		}

		/// <summary>
		/// Drops the removed group from every session's selection and sends a message only to
		/// sessions where it was the current selection.
		/// </summary>
		private void OnDeviceGroupRemoved(IDeviceGroup g) {
			var changedSelectedGroups = new List<SelectedDeviceGroupChangeMessage>();
			lock (selectedDeviceGroups)
			{
				foreach (var selectedDeviceGroupsPerSession in selectedDeviceGroups)
				{
					var selectedDeviceGroup = selectedDeviceGroupsPerSession.Value;
					lock (selectedDeviceGroup)
					{
						int index = selectedDeviceGroup.IndexOf(g);
						if (index >= 0)
						{
							bool wasSelected = selectedDeviceGroup.Remove(g) && index == 0;
							if (wasSelected) changedSelectedGroups.Add(
								new SelectedDeviceGroupChangeMessage(
									selectedDeviceGroupsPerSession.Key, g.ID, AbstractChangedMessage.EChangeType.REMOVED));
						}
					}
				}
			}
			changedSelectedGroups.ForEach(OnSelectedDeviceGroupChanged);
			OnDeviceGroupChanged(new DeviceGroupChangedMessage(g.ID, AbstractChangedMessage.EChangeType.REMOVED));
		}

		/// <summary>
		/// Returns null while no project is loaded; otherwise looks in the current project.
		/// </summary>
		public IDeviceGroup GetDeviceGroupByID(string deviceGroupID) {
			if (!((IGUIProjectManager)ProjectManager.getInstance()).IsProjectLoaded) {
				return null;
			}
			return GetDeviceGroupByID(deviceGroupID, ProjectManager.getInstance().CurrentProjectID);
		}
		public IDeviceGroup GetDeviceGroupByID(string deviceGroupID, LumosIOContext context) {
			if (context == null) {
				throw new ArgumentNullException(nameof(context));
			}
			return GetDeviceGroupByID(deviceGroupID, context.ProjectID);
		}
		/// <summary>
		/// Searches only the permanent groups of the DeviceGroups list.
		/// </summary>
		public IDeviceGroup GetDeviceGroupByGroupNumber(uint number) {
			return DeviceGroups.FirstOrDefault(c => c.Number == number);
		}
		/// <summary>
		/// Searches the selected groups of all sessions first and the project's groups after, so
		/// temporary groups are found by ID too. The project ID is checked only after that first
		/// search.
		/// </summary>
		private IDeviceGroup GetDeviceGroupByID(string deviceGroupID, string projectID) {
			if (deviceGroupID == null) {
				throw new ArgumentNullException(nameof(deviceGroupID));
			}
			lock (selectedDeviceGroups) {
				foreach (var selectedDeviceGroup in selectedDeviceGroups.Values) {
					lock (selectedDeviceGroup) {
						foreach (IDeviceGroup group in selectedDeviceGroup) {
							if (Equals(group.ID, deviceGroupID)) {
								return group;
							}
						}
					}
				}
			}
			if (projectID == null) {
				throw new ArgumentNullException(nameof(projectID));
			}
			return deviceGroups.getItems(projectID).FirstOrDefault(c => Equals(c.ID, deviceGroupID));
		}
		/// <summary>
		/// Returns null while no project is loaded.
		/// </summary>
		public IDevice GetDeviceByID(string deviceID) {
			if (!((IGUIProjectManager)ProjectManager.getInstance()).IsProjectLoaded) {
				return null;
			}
			return GetDeviceByID(deviceID, ProjectManager.getInstance().CurrentProjectID);
		}
		public IDevice GetDeviceByID(string deviceID, LumosIOContext context) {
			if (context == null) {
				throw new ArgumentNullException(nameof(context));
			}
			return GetDeviceByID(deviceID, context.ProjectID);
		}
		/// <summary>
		/// Top-level devices only; returns the first device with this number.
		/// </summary>
		public IDevice GetDeviceByDeviceNumber(uint number) {
			return Devices.FirstOrDefault(c => c.Number == number);
		}
		private IDevice GetDeviceByID(string deviceID, string projectID) {
			if (deviceID == null) {
				throw new ArgumentNullException(nameof(deviceID));
			}
			if (projectID == null) {
				throw new ArgumentNullException(nameof(projectID));
			}
			return devices.getItems(projectID).FirstOrDefault(c => Equals(c.ID, deviceID));
		}

		public IDeviceProperty GetDevicePropertyFromGroup(string deviceGroupID, string devicePropertyID) {
			return GetDevicePropertyFromGroup(deviceGroupID, devicePropertyID, ProjectManager.getInstance().CurrentProjectID);
		}
		public IDeviceProperty GetDevicePropertyFromGroup(string deviceGroupID, string devicePropertyID, LumosIOContext context) {
			if (context == null) {
				throw new ArgumentNullException(nameof(context));
			}
			return GetDevicePropertyFromGroup(deviceGroupID, devicePropertyID, context.ProjectID);
		}
		/// <summary>
		/// Searches the union of the group's properties; null if the group is unknown.
		/// </summary>
		private IDeviceProperty GetDevicePropertyFromGroup(string deviceGroupID, string devicePropertyID, string projectID) {
			if (devicePropertyID == null) {
				throw new ArgumentNullException(nameof(devicePropertyID));
			}
			var deviceGroup = GetDeviceGroupByID(deviceGroupID, projectID);
			if (deviceGroup != null) {
				return deviceGroup.PropertiesUnion.FirstOrDefault(c => (c).ID.Equals(devicePropertyID));
			}
			return null;
		}
		public IDeviceSubProperty GetDeviceSubPropertyFromGroup(string deviceGroupID, string deviceSubPropertyID) {
			return GetDeviceSubPropertyFromGroup(deviceGroupID, deviceSubPropertyID, ProjectManager.getInstance().CurrentProjectID);
		}
		public IDeviceSubProperty GetDeviceSubPropertyFromGroup(string deviceGroupID, string deviceSubPropertyID, LumosIOContext context) {
			if (context == null) {
				throw new ArgumentNullException(nameof(context));
			}
			return GetDeviceSubPropertyFromGroup(deviceGroupID, deviceSubPropertyID, context.ProjectID);
		}
		/// <summary>
		/// Collects the sub-properties of each property and, through Traverse, the ones nested
		/// below them, then returns the first whose ID matches.
		/// </summary>
		private IDeviceSubProperty GetDeviceSubPropertyFromGroup(string deviceGroupID, string deviceSubPropertyID, string projectID) {
			if (deviceSubPropertyID == null) {
				throw new ArgumentNullException(nameof(deviceSubPropertyID));
			}
			var deviceGroup = GetDeviceGroupByID(deviceGroupID, projectID);
			if (deviceGroup != null) {
				return
					deviceGroup.PropertiesUnion.SelectMany(c => ((IDevicePropertyBase)c).SubProperties)
						.Traverse(c => ((IDevicePropertyBase)c).SubProperties)
						.FirstOrDefault(c => ((IDeviceSubProperty)c).ID.Equals(deviceSubPropertyID));
			}
			return null;
		}
		public IDeviceProperty GetDevicePropertyFromDevice(string deviceID, string devicePropertyID) {
			return GetDevicePropertyFromDevice(deviceID, devicePropertyID, ProjectManager.getInstance().CurrentProjectID);
		}
		public IDeviceProperty GetDevicePropertyFromDevice(string deviceID, string devicePropertyID, LumosIOContext context) {
			if (context == null) {
				throw new ArgumentNullException(nameof(context));
			}
			return GetDevicePropertyFromDevice(deviceID, devicePropertyID, context.ProjectID);
		}
		/// <summary>
		/// A null property ID matches nothing here, so the result is null.
		/// </summary>
		private IDeviceProperty GetDevicePropertyFromDevice(string deviceID, string devicePropertyID, string projectID) {
			var device = GetDeviceByID(deviceID, projectID);
			if (device != null) {
				return device.Properties.FirstOrDefault(c => ((IDeviceProperty)c).ID.Equals(devicePropertyID));
			}
			return null;
		}
		public IDeviceSubProperty GetDeviceSubPropertyFromDevice(string deviceID, string deviceSubPropertyID) {
			return GetDeviceSubPropertyFromDevice(deviceID, deviceSubPropertyID, ProjectManager.getInstance().CurrentProjectID);
		}
		public IDeviceSubProperty GetDeviceSubPropertyFromDevice(string deviceID, string deviceSubPropertyID, LumosIOContext context) {
			if (context == null) {
				throw new ArgumentNullException(nameof(context));
			}
			return GetDeviceSubPropertyFromDevice(deviceID, deviceSubPropertyID, context.ProjectID);
		}
		private IDeviceSubProperty GetDeviceSubPropertyFromDevice(string deviceID, string deviceSubPropertyID, string projectID) {
			var device = GetDeviceByID(deviceID, projectID);
			if (device != null) {
				return
					device.Properties.SelectMany(c => ((IDevicePropertyBase)c).SubProperties)
						.Traverse(c => ((IDevicePropertyBase)c).SubProperties)
						.FirstOrDefault(c => ((IDeviceSubProperty)c).ID.Equals(deviceSubPropertyID));
			}
			return null;
		}
		#endregion

		#region DeviceGroups

		public IDeviceGroup createSelectedDeviceGroup(string[] deviceAndGroupIDs, string sessionName) {
			return createSelectedDeviceGroup(deviceAndGroupIDs, sessionName, true);
		}
		/// <summary>
		/// Resolves each distinct, non-empty ID first as a device and then as a group, skipping
		/// unknown IDs. A single group with no devices is used as it is. Any other mix gets a group
		/// whose ID is derived from the member IDs, reused if it exists, otherwise created as a
		/// temporary group. The result becomes the session's selection unless it already is.
		/// </summary>
		public IDeviceGroup createSelectedDeviceGroup(string[] deviceAndGroupIDs, string sessionName, bool setFirst) {
			var list = new List<IDeviceOrGroup>();
			foreach (var id in deviceAndGroupIDs.NullToEmpty().NotNullOrEmpty().Distinct()) {
				IDevice dev = GetDeviceByID(id);
				if (dev != null) list.Add(dev);
				else {
					IDeviceGroup grp = GetDeviceGroupByID(id);
					if (grp != null) list.Add(grp);
					else log.Debug("Unknown ID in createSelectedDeviceGroup: {0}", id);
				}
			}

			IDeviceGroup result;
			if (list.OfType<IDeviceGroup>().Exactly(1) && list.OfType<IDevice>().Empty()) { // no new deviceGroup needed, give a already existing one
				result = list.OfType<IDeviceGroup>().ElementAt(0);
			} else
			{
				var groupID = _idGenerator.GetDeviceGroupIDfromDeviceAndGroupIDs(list.Select(c => c.ID));
				result = GetDeviceGroupByID(groupID);
				if (result == null)
				{
					// Temporary group (second argument true) that is not a group master; named
					// after its first and last member, e.g. "Spot 1 - Spot 4", after its only
					// member, or empty when there are none.
					result = new DeviceGroup(groupID, true, list) { GroupMaster = false };
					if (list.Count > 1) result.Name = list.First().Name + " - " + list.Last().Name;
					else if (list.Count == 1) result.Name = list[0].Name;
					else result.Name = string.Empty;
				}
			}
			// With setFirst true the group moves to the front and a NEW message is raised; with
			// false it is only appended, and the current selection stays.
			if (!string.Equals(getSelectedDeviceGroup(sessionName)?.ID, result?.ID)) setSelectedDeviceGroup(sessionName, result, setFirst);
			return result;
		}
		/// <summary>
		/// Null for a null name or an unknown session; otherwise the first group in the session's
		/// list.
		/// </summary>
		public IDeviceGroup getSelectedDeviceGroup(string sessionName) {
			if (sessionName == null) return null;
			lock (selectedDeviceGroups) {
				List<IDeviceGroup> groups;
				if (selectedDeviceGroups.TryGetValue(sessionName, out groups))
					return groups.FirstOrDefault();
				return null;
			}
		}
		/// <summary>
		/// The session's list is created on first use. The dictionary lock is released before the
		/// list lock is taken.
		/// </summary>
		private void setSelectedDeviceGroup(string sessionName, IDeviceGroup group, bool setFirst) {
			List<IDeviceGroup> groups;
			lock (selectedDeviceGroups) {
				if (!selectedDeviceGroups.TryGetValue(sessionName, out groups))
					selectedDeviceGroups[sessionName] = groups = new List<IDeviceGroup>();
			}

			bool changed = false;
			lock (groups) {
				if (setFirst) {
					// Removing first keeps the group in the list only once after it moves to the
					// front.
					groups.Remove(group);
					groups.Insert(0, group);
					changed = true;
				} else if (!groups.Contains(group)) {
					groups.Add(group);
				}
			}
			if (changed)
				OnSelectedDeviceGroupChanged(new SelectedDeviceGroupChangeMessage(
					sessionName, group.ID, AbstractChangedMessage.EChangeType.NEW));
		}

		/// <summary>
		/// Creates a permanent group with a new GUID ID, the lowest unused group number from 1 up
		/// and a name from NextName based on "New Group". Adding it raises the resource's add
		/// event. The finally block logs even when creation fails.
		/// </summary>
		public IDeviceGroup createNewDeviceGroup() {
			Stopwatch timer = Stopwatch.StartNew();
			uint newGroupNumber = 1;
			try {
				IDeviceGroup result = new DeviceGroup(Guid.NewGuid().ToString(), false);
				var usedNumbers = this.UsedGroupNumbers();
				while (usedNumbers.Contains(newGroupNumber)) {
					newGroupNumber++;
				}
				result.Number = newGroupNumber;
				result.Name = DeviceGroups.Select(c => c.Name).NextName("New Group");
				addDeviceGroup(result);
				return result;
			} finally {
				timer.Stop();
				log.Debug("Created new DeviceGroup Number: {0} in {1} us", newGroupNumber, timer.ElapsedMicroSeconds());
			}
		}

		/// <summary>
		/// Groups with listed IDs are skipped, so a group can keep its own number.
		/// </summary>
		public bool IsGroupNumberUnique(uint number, params string[] excludedGroups) {
			return GetDeviceGroupsExcluded(excludedGroups).All(c => c.Number != number);
		}
		public HashSet<uint> UsedGroupNumbers(params string[] excludedGroups) {
			return GetDeviceGroupsExcluded(excludedGroups).Select(c => c.Number).ToHashSet();
		}

		/// <summary>
		/// Several exclusions are searched in the array itself.
		/// </summary>
		private IEnumerable<IDeviceGroup> GetDeviceGroupsExcluded(params string[] excludedGroups) {
			IEnumerable<IDeviceGroup> allGroups = deviceGroups.Items;
			if (excludedGroups?.Length > 0) {
				if (excludedGroups.Length == 1) {
					allGroups = allGroups.Where(c => !c.ID.Equals(excludedGroups[0]));
				} else {
					allGroups = allGroups.Where(c => !excludedGroups.Contains(c.ID));
				}
			}
			return allGroups;
		}
		/// <summary>
		/// Adding raises the resource's ItemAdded event, which sends the ADDED message for the
		/// current project.
		/// </summary>
		private bool addDeviceGroup(IDeviceGroup group) {
			lock (deviceGroups) {
				if (deviceGroups.Contains(group) == false) {
					deviceGroups.Add(group);
					log.Debug("Added DeviceGroup {0}", group.Name);
					return true;
				}
				return false;
			}
		}

		/// <summary>
		/// Removing raises ItemRemoved, which runs OnDeviceGroupRemoved for the current project.
		/// </summary>
		public bool removeDeviceGroup(IDeviceGroup group) {
			lock (deviceGroups) {
				if (deviceGroups.Remove(group) == true) {
					log.Info("Removed DeviceGroup {0}", group.Name);
					return true;
				}
				return false;
			}
		}

		#endregion

		#endregion

		#region IManager Implementation

		/// <summary>
		/// Order matters here: the baseline register must exist before any device is added, and the
		/// resources must exist before their events are hooked. The fog thread starts only after
		/// initializeManager, because FogControlThreadRun returns false at once while the manager
		/// is not initialized.
		/// </summary>
		void IManager.initialize() {
			NamingManager.getInstance().registerMapping("DeviceManager", lookupDevicemanager);
			NamingManager.getInstance().registerMapping("Device", lookupDevice);
			NamingManager.getInstance().registerMapping("DeviceGroup", lookupDeviceGroup);
			MessageManager.getInstance().registerMessageProducer(this);
			SessionManager.getInstance().SessionDeregistered += DeviceManager_SessionDeregistered;

			// Register for device baseline scenes; priority int.MinValue places it under every
			// other register.
			deviceManagerMixerRegister = SYMEFENMixer.getInstance().getRegister(((IMessageProducer)this).ProducerID + "-DeviceInit", this);
			deviceManagerMixerRegister.ForceOutput = true;
			deviceManagerMixerRegister.UseIntensity = false;
			deviceManagerMixerRegister.Priority = int.MinValue;

			registerDeviceFactory(new DMXDeviceFactory());
			registerDeviceFactory(new MatrixDeviceFactory());
			registerDeviceFactory(new BridgeDeviceFactory());
			registerDeviceFactory(new DesklampDeviceFactory());

			this.registerDeviceGroupType<DeviceGroup>("DeviceGroup");

			// Devices are saved and loaded in the order given by each device's SaveLoadOrder.
			devices = ProjectManager.getInstance().registerProjectResource<IDevice>("Devices.xml", "Devices", this, "Devices");
			devices.SaveLoadOrderCallback = (d => d.SaveLoadOrder);
			deviceGroups = ProjectManager.getInstance().registerProjectResource<IDeviceGroup>("DeviceGroups.xml", "DeviceGroups", this, "Device Groups");

			// These handlers ignore items that do not belong to the current project.
			devices.ItemAdded += (o, args) => {
				if (args.CurrentProject) OnDeviceAdded(args.Item);
			};
			devices.ItemRemoved += (o, args) => {
				if (args.CurrentProject) OnDeviceRemoved(args.Item);
			};
			deviceGroups.ItemAdded += (o, args) => {
				if (args.CurrentProject) OnDeviceGroupAdded(args.Item);
			};
			deviceGroups.ItemRemoved += (o, args) => {
				if (args.CurrentProject) OnDeviceGroupRemoved(args.Item);
			};

			fogControlThread = ThreadManager.getInstance().ProcessAction(FogControlThreadRun, EActionType.THREAD);
			fogControlThread.Name = ((IMessageProducer)this).ProducerID + "-FogControlThread";
			initializeManager();
			fogControlThread.Start();
		}
		/// <summary>
		/// Marks the manager as shut down first, then wakes the fog thread so it sees that and
		/// returns false instead of waiting on.
		/// </summary>
		void IManager.shutdown() {
			shutdownManager();
			lock (fogControlThreadLocker) {
				Monitor.PulseAll(fogControlThreadLocker);
			}
			foreach (var dev in Devices) dev.shutdown();
			deviceManagerMixerRegister.Dispose();
			deviceManagerMixerRegister = null;
			try {
				MessageManager.getInstance().deregisterMessageProducer(this);
			} catch (NotRegisteredException) { }
			NamingManager.getInstance().deregisterMapping("DeviceManager");
			NamingManager.getInstance().deregisterMapping("Device");
			NamingManager.getInstance().deregisterMapping("DeviceGroup");
			SessionManager.getInstance().SessionDeregistered -= DeviceManager_SessionDeregistered;
		}

		#endregion

		#region ILumosProjectManager Implementation

		/// <summary>
		/// Clears every session's selection, gives each registered session an empty selected group,
		/// and disposes the fog, cool and heat registers, which loadProject creates again.
		/// </summary>
		void ILumosProjectManager.closeProject(LumosIOContext context) {
			lock (selectedDeviceGroups) {
				foreach (List<IDeviceGroup> selectedDeviceGroup in selectedDeviceGroups.Values) {
					selectedDeviceGroup.Clear();
				}
				selectedDeviceGroups.Clear();
			}
			foreach (var session in ((IGUISessionManager)SessionManager.getInstance()).RegisteredSessions)
			{
				// With no IDs the list is empty, so a temporary group with an empty name becomes
				// the selection.
				createSelectedDeviceGroup(new string[] { }, session.Name);
			}
			if (_fogDevicesMixerRegister != null)
			{
				_fogDevicesMixerRegister.Dispose();
				_fogDevicesMixerRegister = null;
			}
			if (_coolDevicesMixerRegister != null)
			{
				_coolDevicesMixerRegister.Dispose();
				_coolDevicesMixerRegister = null;
			}
			if (_heatDevicesMixerRegister != null)
			{
				_heatDevicesMixerRegister.Dispose();
				_heatDevicesMixerRegister = null;
			}
		}

		/// <summary>
		/// The new registers take their priority from the project's fogger setting.
		/// </summary>
		void ILumosProjectManager.loadProject(LumosIOContext context, ELoadTime time) {
			recreateFogRegister();
			recreateCoolRegister();
			recreateHeatRegister();
		}

		/// <summary>
		/// Adds the resource references of all devices to the save context.
		/// </summary>
		void ILumosProjectManager.saveProject(LumosIOContext context) {
			foreach (ResourceReference reference in this.Devices.SelectMany(c => c.ProjectReferences.NullToEmpty())) {
				context.AddResourceReference(reference);
			}
		}

		/// <summary>
		/// Drops the session's selection list when the session goes away.
		/// </summary>
		private void DeviceManager_SessionDeregistered(object sender, SessionEventArgs e) {
			// remove all selected Device Groups from session to fix Memory Leak
			lock (selectedDeviceGroups) {
				selectedDeviceGroups.Remove(e.Session.Name);
			}
		}

		/// <summary>
		/// Disposing the old register removes all its output, so recreating it is how fog, heat or
		/// cool gets switched off.
		/// </summary>
		private void recreateFogRegister() {
			if (_fogDevicesMixerRegister != null) _fogDevicesMixerRegister.Dispose();
			_fogDevicesMixerRegister = SYMEFENMixer.getInstance().getRegister(((IMessageProducer) this).ProducerID + "-FogControl", this);
			_fogDevicesMixerRegister.UseIntensity = false;
			_fogDevicesMixerRegister.Priority = (long)ProjectSettings.FoggerPriority;
		}
		private void recreateHeatRegister()
		{
			if (_heatDevicesMixerRegister != null) _heatDevicesMixerRegister.Dispose();
			_heatDevicesMixerRegister = SYMEFENMixer.getInstance().getRegister(((IMessageProducer)this).ProducerID + "-HeatControl", this);
			_heatDevicesMixerRegister.UseIntensity = false;
			_heatDevicesMixerRegister.Priority = (long)ProjectSettings.FoggerPriority;
		}
		private void recreateCoolRegister()
		{
			if (_coolDevicesMixerRegister != null) _coolDevicesMixerRegister.Dispose();
			_coolDevicesMixerRegister = SYMEFENMixer.getInstance().getRegister(((IMessageProducer)this).ProducerID + "-CoolControl", this);
			_coolDevicesMixerRegister.UseIntensity = false;
			_coolDevicesMixerRegister.Priority = (long)ProjectSettings.FoggerPriority;
		}

		#endregion

		/// <summary>
		/// Naming lookup: parts is a split path and pointer the next part to resolve; at the end of
		/// the path the manager itself is returned. The next part may be AvailableDevices or
		/// ErrorDevices, compared ignoring case; anything else gives null.
		/// </summary>
		private object lookupDevicemanager(string[] parts, int pointer) {
			if (parts.Length == pointer) {
				return this;
			}
			if (parts[pointer].EqualsIgnoreCase(nameof(AvailableDevices), true)) {
				return AvailableDevices;
			}
			if (parts[pointer].EqualsIgnoreCase(nameof(ErrorDevices), true))
			{
				return ErrorDevices;
			}
			return null;
		}

		/// <summary>
		/// With no part left, returns all devices as GUI devices; otherwise the part is a device ID
		/// and the rest of the path goes to that device.
		/// </summary>
		private object lookupDevice(string[] parts, int pointer) {
			if (parts.Length == pointer) {
				return GUIDevices;
			}
			var device = GetDeviceByID(parts[pointer]);
			if (device != null) {
				return device.lookupDevice(parts, pointer + 1);
			}
			return null;
		}

		/// <summary>
		/// Same for groups; since the ID lookup also searches selected groups, temporary groups can
		/// be reached too.
		/// </summary>
		private object lookupDeviceGroup(string[] parts, int pointer) {
			if (parts.Length == pointer) {
				return GUIDeviceGroups;
			}
			var group = GetDeviceGroupByID(parts[pointer]);
			if (group != null) {
				return group.lookupDeviceGroup(parts, pointer + 1);
			}
			return null;
		}

		/// <summary>
		/// A saved group takes its ID from the item, while a temporary one gets an ID derived from
		/// its loaded members. An existing group with that ID is returned instead of a new
		/// instance. Returns null when the item's name is not a registered group type.
		/// </summary>
		private IDeviceGroup loadDeviceGroupFromManagedTree(ManagedTreeItem item, bool temporary, LumosIOContext context) {
			if (!temporary && !item.hasValue<string>("ID")) {
				throw ItemLoadException.UnableToLoadIn("ID", nameof(DeviceGroup), this.GetType().Name);
			}
			Stopwatch timer = Stopwatch.StartNew();
			string deviceGroupName = null;
			try{
				Type t = getGrouptypeByName(item.Name);
				if (t != null) {
					string deviceGroupId;
					if (!temporary)
						deviceGroupId = item.getValue<string>("ID");
					else {
						var groupList = DeviceGroupTools.LoadDevicesAndGroupsFromManagedTree(item, c => GetDeviceByID(c, context), c => GetDeviceGroupByID(c, context));
						deviceGroupId = _idGenerator.GetDeviceGroupIDfromDeviceAndGroupIDs(groupList.Select(c => ((IGUIDeviceOrGroup)c).ID));
					}
					var group = GetDeviceGroupByID(deviceGroupId, context);
					if (group != null) return group;

					// Uses the (string, bool) constructor that registerDeviceGroupType requires.
					group = (IDeviceGroup)Activator.CreateInstance(t, deviceGroupId, temporary);
					group.loadFromManagedTree(item, context);
					deviceGroupName = group.Name;
					return group;
				}
				log.Warn("Unable to find GroupType for GroupTypeName: {0}", item.Name);
			} finally {
				timer.Stop();
				// Only loads slower than 15 ms are logged.
				if (deviceGroupName != null && timer.ElapsedMilliseconds > 15) log.Debug("Created saved DeviceGroup {0} in {1}ms", deviceGroupName, timer.ElapsedMilliseconds);
			}
			return null;
		}

		/// <summary>
		/// A temporary group loaded this way joins the kernel session's selection without becoming
		/// its current one.
		/// </summary>
		public IDeviceGroup loadSelectedDeviceGroupFromManagedTree(ManagedTreeItem item, LumosIOContext context) {
			var result = loadDeviceGroupFromManagedTree(item, true, context);
			if (result != null) {
				setSelectedDeviceGroup(Session.KERNEL_SESSION_NAME, result, false);
			}
			return result;
		}

		/// <summary>
		/// Reverse lookup of the registered name, used when saving a group so that loading finds
		/// the same type again.
		/// </summary>
		private string getGroupnameByType(Type t) {
			foreach (var kv in registeredDeviceGroups) {
				if (kv.Value == t) return kv.Key;
			}
			return null;
		}
		
		private Type getGrouptypeByName(string name) {
			if (registeredDeviceGroups.ContainsKey(name)) {
				return registeredDeviceGroups[name];
			}
			return null;
		}

		/// <summary>
		/// At most one key contains a given name, so the first match is the only one.
		/// </summary>
		private IDeviceFactory getDeviceFactoryByTypename(string typename) {
			lock (registeredDeviceFactorys) {
				var result = registeredDeviceFactorys.FirstOrDefault(c => c.Key.Contains(typename)).Value;
				return result;
			}
		}

		/// <summary>
		/// LIGHT1 to MIDDLE2 give fog-on times of 4000, 8000, 12000 and 16000 ms per 20000 ms
		/// period and wake the fog thread. Any other state stops the pulsing. OFF then recreates
		/// the fog register, dropping fog output, while other states push a scene for that state.
		/// </summary>
		void IGUIDeviceManager.SetFogControlState(EFogControlState state) {
			if (state == _fogStateBackup) return;
			_fogStateBackup = state;
			log.Debug("Setting FogState to: {0}", state);
			int fogValue = -1;
			switch (state)
			{
				case EFogControlState.LIGHT1:
					fogValue = FOG_CONTROL_PERIOD/5;
					break;
				case EFogControlState.LIGHT2:
					fogValue = (FOG_CONTROL_PERIOD * 2) / 5;
					break;
				case EFogControlState.MIDDLE1:
					fogValue = (FOG_CONTROL_PERIOD * 3) / 5;
					break;
				case EFogControlState.MIDDLE2:
					fogValue = (FOG_CONTROL_PERIOD * 4) / 5;
					break;
			}
			if (fogValue > 0)
			{
				fogControlFogDuration = fogValue;
				lock (fogControlThreadLocker)
				{
					Monitor.Pulse(fogControlThreadLocker);
				}
			}
			else
			{
				// Waits only if the thread was in a cycle. It then spins in 5 ms steps until the
				// thread resets the value to -1 on its way back to waiting, so no pending pulse
				// lands after the scene pushed below.
				bool wait = fogControlFogDuration > 0;
				fogControlFogDuration = 0;
				while (wait && fogControlFogDuration == 0) Thread.Sleep(5);
				if (state == EFogControlState.OFF)
				{
					recreateFogRegister();
				}
				else if (_fogDevicesMixerRegister != null)
				{
					var scene = createFogControlScene(state);
					FadeTools.PushSceneInRegister(_fogDevicesMixerRegister, scene, ref fogTimestamp);
				}
			}
		}

		/// <summary>
		/// false recreates the heat register, which removes heat output; true pushes a scene
		/// turning on every enabled heat property whose global heat parameter is set. While the
		/// register is null, before a project loads or after it closes, nothing is pushed, though
		/// the state is still stored.
		/// </summary>
		void IGUIDeviceManager.SetHeatControlState(bool state)
		{
			if (state == _heatStateBackup) return;
			_heatStateBackup = state;
			log.Debug("Setting HeatState to: {0}", state);
			if (state == false)
			{
				recreateHeatRegister();
			}
			else if (_heatDevicesMixerRegister != null)
			{
				var scene = createHeatControlScene(true);
				FadeTools.PushSceneInRegister(_heatDevicesMixerRegister, scene, ref heatTimestamp);
			}
		}

		/// <summary>
		/// Same as heat, for cool (ICE) properties and their global cool parameter.
		/// </summary>
		void IGUIDeviceManager.SetCoolControlState(bool state)
		{
			if (state == _coolStateBackup) return;
			_coolStateBackup = state;
			log.Debug("Setting CoolState to: {0}", state);
			if (state == false)
			{
				recreateCoolRegister();
			}
			else if (_coolDevicesMixerRegister != null)
			{
				var scene = createCoolControlScene(true);
				FadeTools.PushSceneInRegister(_coolDevicesMixerRegister, scene, ref coolTimestamp);
			}
		}

		/// <summary>
		/// One call runs one fog cycle. It waits while no fog level is set, then keeps fog on for
		/// fogDuration and off for the rest of the period, pushing a scene only on the first step
		/// of each phase. Example: 8000 ms gives 800 steps of 10 ms on, then 1200 steps off. A
		/// changed level ends the cycle early. Returns false once the manager is no longer
		/// initialized.
		/// </summary>
		private bool FogControlThreadRun(RunContext ctx) {
			if (!IsInitialized) return false;
			lock (fogControlThreadLocker) {
				while (fogControlFogDuration <= 0) {
					// -1 tells SetFogControlState that the thread is idle again.
					fogControlFogDuration = -1;
					Monitor.Wait(fogControlThreadLocker);
					if (!IsInitialized) return false;
				}
			}
			int fogDuration = fogControlFogDuration;
			int noFogDuration = FOG_CONTROL_PERIOD - fogDuration;
			var numfogPulses = fogDuration / FOG_CONTROL_INTERVAL;
			var numNofogPulses = noFogDuration / FOG_CONTROL_INTERVAL;
			for (int i = 0; i < numfogPulses && fogControlFogDuration == fogDuration; i++) {
				if (i == 0 && _fogDevicesMixerRegister != null) {
					var scene = createFogControlScene(EFogControlState.FOG_ON);
					FadeTools.PushSceneInRegister(_fogDevicesMixerRegister, scene, ref fogTimestamp);
				}
				Thread.Sleep(FOG_CONTROL_INTERVAL);
			}
			for (int i = 0; i < numNofogPulses && fogControlFogDuration == fogDuration; i++) {
				if (i == 0 && _fogDevicesMixerRegister != null) {
					var scene = createFogControlScene(EFogControlState.OFF);
					FadeTools.PushSceneInRegister(_fogDevicesMixerRegister, scene, ref fogTimestamp);
				}
				Thread.Sleep(FOG_CONTROL_INTERVAL);
			}
			return true;
		}
		/// <summary>
		/// The level states all output FOG_ON. Collects the fog properties of enabled devices whose
		/// global fog parameter is true and gives each an entry for a one-device group in the
		/// kernel session, appended without changing that session's current selection. No matching
		/// property gives an empty scene.
		/// </summary>
		private IScene createFogControlScene(EFogControlState state) {
			switch (state)
			{
				case EFogControlState.LIGHT1:
				case EFogControlState.LIGHT2:
				case EFogControlState.MIDDLE1:
				case EFogControlState.MIDDLE2:
					state = EFogControlState.FOG_ON;
					break;
			}
			IScene result = SceneFactory.CreateScene();
			List<IDeviceProperty> usedProperties = new List<IDeviceProperty>();
			foreach (var prop in Devices.Where(c => c.Enabled).SelectMany(c => c.Properties.Where(p => p.PropertyType == EPropertyType.FOG))) {
				var usedParam = prop.WithName(DevicePropertyParameter.PARA_ENABLE_GLOBAL_FOG, false);
				if (usedParam != null && Equals(prop.getParameter(usedParam), true))
					usedProperties.Add(prop);
			}
			if (usedProperties.Count > 0) {
				List<ISceneEntry> entries = new List<ISceneEntry>();
				foreach (var prop in usedProperties) {
					var group = createSelectedDeviceGroup(new string[] { prop.ParentDevice.ID }, Session.KERNEL_SESSION_NAME, false);
					ISceneEntry e = SceneEntryFactory.CreateSceneEntry();
					e.DeviceGroup = group;
					e.PropertyValue = prop.getValueInstance(FogProperty.GetFogValue(state, prop.getTypeInstance()));
					entries.Add(e);
				}
				result.addSceneEntrys(entries);
			}
			return result;
		}

		private IScene createCoolControlScene(bool state)
		{
			IScene result = SceneFactory.CreateScene();
			List<IDeviceProperty> usedProperties = new List<IDeviceProperty>();
			foreach (var prop in Devices.Where(c => c.Enabled).SelectMany(c => c.Properties.Where(p => p.PropertyType == EPropertyType.ICE)))
			{
				var usedParam = prop.WithName(DevicePropertyParameter.PARA_ENABLE_GLOBAL_COOL, false);
				if (usedParam != null && Equals(prop.getParameter(usedParam),true))
					usedProperties.Add(prop);
			}
			if (usedProperties.Count > 0)
			{
				List<ISceneEntry> entries = new List<ISceneEntry>();
				foreach (var prop in usedProperties)
				{
					var group = createSelectedDeviceGroup(new string[] {prop.ParentDevice.ID}, Session.KERNEL_SESSION_NAME, false);
					ISceneEntry e = SceneEntryFactory.CreateSceneEntry();
					e.DeviceGroup = group;
					e.PropertyValue = prop.getValueInstance(state);
					entries.Add(e);
				}
				result.addSceneEntrys(entries);
			}
			return result;
		}

		private IScene createHeatControlScene(bool state)
		{
			IScene result = SceneFactory.CreateScene();
			List<IDeviceProperty> usedProperties = new List<IDeviceProperty>();
			foreach (var prop in Devices.Where(c => c.Enabled).SelectMany(c => c.Properties.Where(p => p.PropertyType == EPropertyType.HEAT)))
			{
				var usedParam = prop.WithName(DevicePropertyParameter.PARA_ENABLE_GLOBAL_HEAT, false);
				if (usedParam != null && Equals(prop.getParameter(usedParam), true))
					usedProperties.Add(prop);
			}
			if (usedProperties.Count > 0)
			{
				List<ISceneEntry> entries = new List<ISceneEntry>();
				foreach (var prop in usedProperties)
				{
					var group = createSelectedDeviceGroup(new string[] { prop.ParentDevice.ID }, Session.KERNEL_SESSION_NAME, false);
					ISceneEntry e = SceneEntryFactory.CreateSceneEntry();
					e.DeviceGroup = group;
					e.PropertyValue = prop.getValueInstance(state);
					entries.Add(e);
				}
				result.addSceneEntrys(entries);
			}
			return result;
		}

		/// <summary>
		/// Saved under the device type, which createSavedInstance later uses to find the factory
		/// again.
		/// </summary>
		ManagedTreeItem IProjectResourceUser<IDevice>.SaveItem(IDevice item, LumosIOContext context) {
			ManagedTreeItem result = new ManagedTreeItem(item.Type);
			item.saveToManagedTree(result, context);
			return result;
		}

		IDevice IProjectResourceUser<IDevice>.LoadItem(ManagedTreeItem item, LumosIOContext context) {
			return createSavedInstance(item, context, null);
		}

		/// <summary>
		/// Holds the factory lock while the factory builds the device. A load error becomes a
		/// warning in the context and a null result; other exceptions propagate.
		/// </summary>
		public IDevice createSavedInstance(ManagedTreeItem item, LumosIOContext context, IDevice parent) {
			Stopwatch timer = Stopwatch.StartNew();
			string deviceModel = null;
			lock (registeredDeviceFactorys) {
				IDeviceFactory factory = getDeviceFactoryByTypename(item.Name);
				if (factory != null)
				{
					try
					{
						var result = factory.createSavedInstance(item, context, parent);
						deviceModel = result.Model;
						return result;
					}
					catch (ItemLoadException e)
					{
						context.PushIOError(new IOError(
							EErrorType.WARNING,
							Translatable._("Unable to load Device: {0}", e.ErrorMessage),
							"DeviceManager",
							e));
					}
					finally
					{
						timer.Stop();
						if (deviceModel != null && timer.ElapsedMilliseconds > 15)
							log.Debug("Created saved Device {0} in {1}ms", deviceModel, timer.ElapsedMilliseconds);
					}
				}
				return null;
			}
		}

		/// <summary>
		/// Returns false, so devices get no fill step; the hooks below do nothing.
		/// </summary>
		bool IProjectResourceUser<IDevice>.FillItem(IDevice newDevice, ManagedTreeItem item, LumosIOContext context) {
			// no need to fill in additional values
			return false;
		}

		void IProjectResourceUser<IDevice>.BeforeLoad() { }

		void IProjectResourceUser<IDevice>.AfterLoad() { }

		void IProjectResourceUser<IDevice>.BeforeFill() { }

		void IProjectResourceUser<IDevice>.AfterFill() { }

		void IProjectResourceUser<IDevice>.Skip() { }

		ManagedTreeItem IProjectResourceUser<IDeviceGroup>.SaveItem(IDeviceGroup item, LumosIOContext context) {
			string name = getGroupnameByType(item.GetType());
			ManagedTreeItem result = new ManagedTreeItem(name);
			item.saveToManagedTree(result, context);
			return result;
		}

		/// <summary>
		/// A load error becomes a warning in the context, and the group is skipped with a null
		/// result.
		/// </summary>
		IDeviceGroup IProjectResourceUser<IDeviceGroup>.LoadItem(ManagedTreeItem item, LumosIOContext context) {
			try {
				return loadDeviceGroupFromManagedTree(item, false, context);
			} catch (ItemLoadException e) {
				context.PushIOError(new IOError(
					EErrorType.WARNING,
					Translatable._("Unable to load DeviceGroup: {0}", e.ErrorMessage),
					"DeviceManager",
					e));
			}
			return null;
		}

		bool IProjectResourceUser<IDeviceGroup>.FillItem(IDeviceGroup newGroup, ManagedTreeItem item, LumosIOContext context) {
			// no need to fill in additional values
			return false;
		}

		void IProjectResourceUser<IDeviceGroup>.BeforeLoad() { }

		void IProjectResourceUser<IDeviceGroup>.AfterLoad() { }

		void IProjectResourceUser<IDeviceGroup>.BeforeFill() { }

		void IProjectResourceUser<IDeviceGroup>.AfterFill() { }

		void IProjectResourceUser<IDeviceGroup>.Skip() { }
	}
}
