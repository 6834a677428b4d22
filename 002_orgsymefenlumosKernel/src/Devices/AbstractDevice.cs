/*
 * A base class for lighting devices that keeps a device's descriptive attributes, its beams, its
 * sub-devices, its device parameters, its electrical data and any intensity callbacks registered
 * on it. Every setter and collection change goes through OnPropertyChanged, which marks the device
 * Dirty and raises PropertyChanged. Beams added through addBeam each get a BeamElectricityBridge,
 * and changes in those bridges come back out as ConsumptionChanged. A device is filled from a
 * definition XML by parseInformationNode and parseProcedureNode. It is saved to a ManagedTreeItem
 * as ID, parameters, sub-devices and beams, and loaded back with parameters first and then the
 * remaining child nodes. Disposal shuts the device down, disposes its beams and sub-devices, and
 * raises Disposed last.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Diagnostics;
using System.Collections.ObjectModel;
using org.symefen.lumos.Kernel.Devices.Beam;
using org.symefen.lumos.Kernel.Devices.Electricity;
using org.symefen.lumos.Kernel.DeviceProperties;
using org.symefen.lumos.Kernel.DeviceProperties.Base;
using org.symefen.lumos.Kernel.Electricity;
using org.symefen.lumos.Kernel.Exceptions;
using org.symefen.lumos.Kernel.HAL.Procedures;
using LumosLIB.Kernel.Log;
using org.symefen.lumos.Kernel.Messaging;
using org.symefen.lumos.Kernel.Messaging.Message;
using org.symefen.lumos.Kernel.Misc;
using org.symefen.lumos.Kernel.Mixer;
using org.symefen.lumos.Kernel.Naming;
using org.symefen.lumos.Kernel.Project;
using org.symefen.lumos.Kernel.Resource;
using org.symefen.lumos.Kernel.Messaging.Producer;
using System.Xml;

using LumosLIB.Kernel;
using LumosLIB.Tools.Saving;
using LumosLIB.Tools;
using LumosLIB.Tools.I18n;
using LumosLIB.Tools.Collections;
using org.symefen.lumos.Kernel.Mixer.Register;





namespace org.symefen.lumos.Kernel.Devices
{
	/// <summary>
	/// A Abstract device that every other device should inherit from.
	/// 
	/// <para> Example: If you want to implement a new Scanner type, you should not inherit from 
	/// this class directly, but from the Scanner abstract class device. Inheriting from this class 
	/// only means to implement generic device functions such as blackout or shutdown.
	/// </para>
	/// </summary>
	public abstract class AbstractDevice : LumosRemoteObject, IDevice, IElectricityConsumer
    {
	#region Static Members
		/// <summary>
		/// Internal logger
		/// </summary>
		private static readonly ILumosLog log = LumosLogger.getInstance(typeof(AbstractDevice));

		/// <summary>
		/// Disposing logger
		/// </summary>
		private static readonly ILumosLog disposeLog = LumosLogger.getInstance ("AbstractDevice_Dispose");
		#endregion

		#region Instance Members

		#region Events
		/// <inheritdoc />
		public event PropertyChangedEvent PropertyChanged;

		/// <inheritdoc />
		public event System.EventHandler EnabledChanged;

		/// <inheritdoc />
		public event System.EventHandler SubDevicesChanged;

		/// <summary>
		/// Event for device disposal
		/// </summary>
		/// <value>The disposed.</value>
		public event System.EventHandler Disposed;

		/// <inheritdoc />
		public event System.EventHandler ConsumptionChanged;
		#endregion


		#region Attributes defined by the device
		/// <summary>
		/// Descriptive text fields. They are written only through their property setters, which
		/// reject a disposed device and raise PropertyChanged only when the value really changes.
		/// </summary>
		private string _name;
		private string _model;
		private string _vendor;
		private string _author;
        private string _mode;
		private DeviceImage _image;
		/// <summary>
		/// Configs keyed by DeviceConfig.Name, so a second config with the same name replaces the
		/// first. Every access locks the dictionary itself.
		/// </summary>
		private readonly Dictionary<string, DeviceConfig> deviceConfigs = new Dictionary<string, DeviceConfig> ();
		#endregion

		#region Properties from the DeviceManager
        /// <summary>
        /// Devices start enabled. While this is false, blackout and highlight leave every beam
        /// untouched.
        /// </summary>
        private bool enabled = true;
		private bool parked = false;
		/// <summary>
		/// Live beam list. addBeam locks it, and Beams wraps it in a new
		/// SynchronizedReadOnlyCollection on each read.
		/// </summary>
		private readonly List<IDeviceBeam> beams = new List<IDeviceBeam>();
		/// <summary>
		/// Holds one bridge for each beam added while IsWrappingDevice is false. Its count is the
		/// divisor that splits DimmerWattage in ConsumptionInWatts.
		/// </summary>
		private readonly List<BeamElectricityBridge> beamBridges = new List<BeamElectricityBridge>();
		/// <summary>
		/// Static and dimmer wattage. They are filled from the electrical XML node or from
		/// electrical parameters, and they also supply the electrical entries in Parameters.
		/// </summary>
		private readonly ElectricalMetadata _electricalMetadata = new ElectricalMetadata();
		#endregion

		#region self-managed Attributes
		private readonly string id;
		/// <summary>
		/// Zero means no number has been assigned. testParameter rejects 0, so the Number setter
		/// can never store 0 again.
		/// </summary>
		private uint deviceNumber = 0;
		private bool initialized = false;
		/// <summary>
		/// Sub-device list keyed by each item's ID. Its changes reach SubDevices_Changed and from
		/// there PropertyChanged.
		/// </summary>
		private readonly ChangeEventList<IDevice> _subDevices;
		#endregion

		/// <summary>
		/// Created in the constructor with this device as its owner. Procedures and
		/// executeProcedure both delegate to it.
		/// </summary>
		private readonly ProcedureRegistry procedureRegistry;
		private readonly IDevice _parentDevice;

		/// <summary>
		/// Intensity factors keyed by an object the caller chooses. Registering again with the same
		/// key replaces the earlier callback, and Intensity multiplies all of them together.
		/// </summary>
		private readonly Dictionary<object, Func<IDeviceOrGroup, double>> _intensityCallbacks = new Dictionary<object, Func<IDeviceOrGroup, double>>();


		/// <summary>
		/// Constructs the AbstractDevice class.
		/// </summary>
		/// <param name="id">ID of the Device that uniquely identifies it.</param>
		/// <param name="parentDevice">Parent device optionally. Set it if this device is a subdevice.</param>
		/// <exception cref="ArgumentNullException">When id is NULL</exception>
		protected AbstractDevice(string id, IDevice parentDevice)
		{
			// The null check runs first, so no state is built for an invalid ID. The "Unknown"
			// defaults below go through the normal setters, so a freshly built device is already
			// Dirty.
			if(id == null)
				throw new ArgumentNullException("id", "ID can't be NULL!");

			// Setting Default values
			Author = Vendor = Model = "Unknown";
			this.id = id;
			procedureRegistry = new ProcedureRegistry(this);

			if (parentDevice != null)
			{
				_parentDevice = parentDevice;
			}

			// The list identifies entries by sub-device ID and forwards each change to
			// SubDevices_Changed.
			_subDevices = new ChangeEventList<IDevice>("SubDevices", SubDevices_Changed, c => c.Item.ID);
		}

		~AbstractDevice()
		{
			Dispose(false);
		}

		/// <summary>
		/// event listener for child changes
		/// </summary>
		/// <param name="source">source</param>
		/// <param name="args">args</param>
		private void SubDevices_Changed(ChangeEventList<IDevice> source, CollectionPropertyChangedEventArgs args)
		{
			// Forwarding the list's change args as a property change means adding or removing a
			// sub-device also sets Dirty.
			OnPropertyChanged(args);
		}
        #region IDevice

		#region Properties

		#region Accessors / Properties of DeviceProperty objects

		/// <inheritdoc />
		public IList<IDeviceProperty> Properties {
			// Builds a new snapshot on every read by flattening each beam's properties in beam
			// order. Later beam changes do not show up in a list already returned.
			get { return new ReadOnlyCollection<IDeviceProperty>(Beams.SelectMany(c=>c.Properties).ToList()); }
		}

		/// <inheritdoc />
		public ReadOnlyCollection<IGUIDeviceProperty> GUIProperties
		{
			// Cast throws InvalidCastException if any property does not also implement
			// IGUIDeviceProperty.
			get { return Properties.Cast<IGUIDeviceProperty>().ToList().AsReadOnly(); }
		}
		#endregion


		#region Accessors / Properties of DeviceBeam objects

		/// <inheritdoc />
		public IList<IDeviceBeam> Beams {
			// Each read returns a new read-only wrapper over the live list rather than a copy.
			get { return new SynchronizedReadOnlyCollection<IDeviceBeam>(beams, "AbstractDevice.Beams"); }
		}

		/// <inheritdoc />
		public ReadOnlyCollection<IGUIDeviceBeam> GUIBeams
		{
			get { return Beams.Cast<IGUIDeviceBeam>().ToList().AsReadOnly(); }
		}

		#endregion

		#region Accessors for SubDevice informations

		/// <inheritdoc />
		public IDevice ParentDevice
		{
			get { return _parentDevice; }
		}

		/// <inheritdoc />
		public IGUIDevice GUIParentDevice
		{
			get { return ParentDevice; }
		}

		/// <inheritdoc />
		public bool IsSubDevice
		{
			get { return _parentDevice != null; }
		}

        /// <inheritdoc />
        public ReadOnlyCollection<ProcedureMetadata> Procedures
        {
            get { return procedureRegistry.Procedures; }
        }
		#endregion

		#region Accessors for visual informations

		/// <inheritdoc />
		public string Name
        {
			get { return _name; }
			set
			{
				// All setters follow the same pattern: reject a disposed device, compare with
				// Object.Equals so null values work, and stay silent when the value is unchanged.
				if (IsDisposed) throw new ObjectDisposedException (ToString ());
				if (!Object.Equals (_name, value)) {
					_name = value;
					OnPropertyChanged (new PropertyChangedEventArgs ("Name", value));
				}
			}
        }

		/// <inheritdoc />
		public string Model
        {
			get { return _model; }
			set
			{
				if (IsDisposed) throw new ObjectDisposedException (ToString ());
				if (!Object.Equals (_model, value)) {
					_model = value;
					OnPropertyChanged (new PropertyChangedEventArgs ("Model", value));
				}
			}
        }

		/// <inheritdoc />
		public string Vendor
        {
			get { return _vendor; }
			set
			{
				if (IsDisposed) throw new ObjectDisposedException (ToString ());
				if (!Object.Equals (_vendor, value)) {
					_vendor = value;
					OnPropertyChanged (new PropertyChangedEventArgs ("Vendor", value));
				}
			}
        }

		/// <inheritdoc />
		public string Author
        {
			get { return _author; }
			set
			{
				if (IsDisposed) throw new ObjectDisposedException (ToString ());
				if (!Object.Equals (_author, value)) {
					_author = value;
					OnPropertyChanged (new PropertyChangedEventArgs ("Author", value));
				}
			}
        }

		/// <inheritdoc />
		public string Mode
        {
			get { return _mode; }
			set
			{
				if (IsDisposed) throw new ObjectDisposedException (ToString ());
				if (!Object.Equals (_mode, value)) {
					_mode = value;
					OnPropertyChanged(new PropertyChangedEventArgs("Mode", value));
				}
			}
        }

		/// <inheritdoc />
		public DeviceImage Image {
			get { return _image; }
			set
			{
				if (IsDisposed) throw new ObjectDisposedException (ToString ());
				if (!Object.Equals (_image, value)) {
					_image = value;
					OnPropertyChanged (new PropertyChangedEventArgs ("Image", value));
				}
			}
		}

		/// <inheritdoc />
		public ReadOnlyCollection<DeviceConfig> DeviceConfigs {
			get {
				lock (deviceConfigs) {
					// The values are copied under the lock, so the caller gets a snapshot that
					// later SetDeviceConfig calls will not change.
					return deviceConfigs.Values.ToList ().AsReadOnly ();
				}
			}
		}

		/// <summary>
		/// Sets a new Device configuration (or create a new config)
		/// </summary>
		/// <param name="config">ID of the config to set (e.g. "U", "f", ...)</param>
		/// <param name="value">Value of the config (e.g. "0", "50 Hz", ...)</param>
		protected void SetDeviceConfig (string config, string value)
		{
			// Example: SetDeviceConfig("f", "50 Hz") followed by SetDeviceConfig("f", "60 Hz")
			// leaves a single "f" entry holding "60 Hz".
			SetDeviceConfig (new DeviceConfig (config, value));
		}

		/// <summary>
		/// Sets a new Device configuration, mirrors on thread safe accessor
		/// </summary>
		/// <param name="config">The DeviceConfig object that will be added</param>
		protected void SetDeviceConfig (DeviceConfig config)
		{
			if (IsDisposed) throw new ObjectDisposedException (ToString ());
			lock (deviceConfigs) {
				// The indexer overwrites an existing name. The change event below is raised
				// outside the lock with a null value, even when the new config equals the old one.
				deviceConfigs [config.Name] = config;
			}
			OnPropertyChanged (new PropertyChangedEventArgs ("DeviceConfigs", null));
		}
		#endregion

		#region Various Properties / Informations

		/// <inheritdoc />
		public bool Enabled
		{
			get { return enabled; }
			set
			{
				if (IsDisposed) throw new ObjectDisposedException (ToString ());
				if (enabled != value)
				{
					enabled = value;
                    // EnabledChanged fires before PropertyChanged, so its listeners already see
                    // the new value but the device is not yet marked Dirty.
                    OnEnabledChanged();
					OnPropertyChanged(new PropertyChangedEventArgs("Enabled", value));
				}
			}
		}

		/// <inheritdoc />
		public bool Parked
		{
			get { return parked; }
			set
			{
				if (IsDisposed) throw new ObjectDisposedException (ToString ());
				if (parked != value) {
					parked = value;
					OnPropertyChanged (new PropertyChangedEventArgs ("Parked", value));
				}
			}
		}

		/// <inheritdoc />
		public virtual bool IsWrappingDevice => false;

		/// <inheritdoc />
		public bool Initialized
		{
			get { return initialized; }
            // Only initialize sets this to true, and only shutdown sets it back to false.
            private set { initialized = value; }
		}

        /// <summary>
        /// Identificator of the Device that specifies the certain ID of the Device.
        /// 
        /// It is unique within the lumos implementation.
        /// </summary>
        public string ID
        {
            get { return id; }
        }

		/// <summary>
		/// Number of the Device, used for controlling devices by their numbers instead of their steered address
		/// </summary>
		public uint Number {
			get { return deviceNumber; }
			set {
				if (IsDisposed) throw new ObjectDisposedException (ToString ());
				// Looks up the number parameter by name so testParameter can check it. That check
				// returns false for 0, leaving the number unchanged, and throws ArgumentException
				// when another device already holds the number.
				var paraNumber = this.WithName<DeviceParameter>(DeviceParameter.PARA_DEVICE_NUMBER, false);
				if (deviceNumber != value && testParameter (paraNumber, value)) {
					deviceNumber = value;
                    OnPropertyChanged (new PropertyChangedEventArgs ("Number", value));
                    // Two events are raised for one change, under the names "Number" and
                    // "DeviceNumber", so listeners watching either name are notified.
                    OnPropertyChanged(new PropertyChangedEventArgs("DeviceNumber", value));
                }
			}
		}

		/// <inheritdoc />
		public string FQN
		{
			get {
				if (IsSubDevice) {
					// Recursive through the parent. Example: a parent with ID "A" and a sub-device
					// with ID "B" give "/Device/A/SubDevices/B".
					return ParentDevice.FQN + "/SubDevices/" + ID;
				}
				return "/Device/" + ID;
			}
		}

        string IMessageProducer.ProducerID
        {
            get
            {
                // Unlike FQN, this has no leading slash and no parent path, so a sub-device's
                // producer ID is just "Device/" plus its own ID.
                return "Device/" + ID;
            }
        }
		#endregion

        #endregion

        #region Actions
        #region Access to DeviceProperties

        /// <inheritdoc />
        public IDeviceProperty this[string propertyID]
        {
            // Searches a fresh Properties snapshot with case-sensitive ID equality and returns
            // null when nothing matches, including when propertyID is null.
            get { return Properties.FirstOrDefault(c => c.ID.Equals(propertyID)); }
        }

		/// <inheritdoc />
		public bool containsProperty(IDeviceProperty prop)
		{
			// Checks against a new flattened snapshot, so the cost grows with the number of beams
			// and properties.
			return Properties.Contains(prop);
		}
        #endregion

        #region add DeviceBeam

		/// <inheritdoc />
		public void addBeam(IDeviceBeam beam)
		{
			if (IsDisposed) throw new ObjectDisposedException (ToString ());

			// A beam must already point back to this device before it is added. The beam is
			// created for this device, not moved in from another one.
			if (beam.ParentDevice != this)
				throw new ArgumentException ("You can't add a Beam that belongs to an other Device!", "beam");

			if (beam.IsDisposed)
				throw new InvalidOperationException ("Can't add a disposed Beam: " + beam.BeamNumber);

			lock (beams) {
				beams.Add (beam);
				// Wrapping devices get no bridge, so their beams add nothing to the dimmer share
				// of ConsumptionInWatts.
				if (! IsWrappingDevice) {
					BeamElectricityBridge bridge = new BeamElectricityBridge (beam);
					beamBridges.Add (bridge);
					bridge.ConsumptionChanged += ElectricityBridge_ConsumptionChanged;
				}
				// Removing the handler before adding it keeps a single Beam_PropertyChanged
				// subscription on this beam.
				beam.PropertyChanged -= Beam_PropertyChanged;
				beam.PropertyChanged += Beam_PropertyChanged;
			}
		}

		/// <inheritdoc />
		public void AddSubDevice(IDevice subDevice)
		{
			if (IsDisposed)
				throw new ObjectDisposedException(ToString());

			// Nesting is limited to one level: a sub-device cannot have its own sub-devices.
			if (IsSubDevice)
				throw new ArgumentException("Can't add a SubDevice to a Device that is already a SubDevice", "subDevice");
            
			// Beams are paired by index. With two beams each, the sub-device's beam 0 becomes a
			// sub-beam of this device's beam 0, and its beam 1 a sub-beam of beam 1.
			if (Beams.Count != subDevice.Beams.Count)
				throw new ArgumentException("Beamcount of Device and SubDevice must be equal", "subDevice");

			// The duplicate check, the beam pairing and the insert all happen under one lock, so
			// two concurrent adds of the same sub-device cannot both succeed.
			lock (_subDevices) {
				if (_subDevices.Contains(subDevice))
					throw new ArgumentException("SubDevice is already registered", "subDevice");

				for (int i = 0; i < Beams.Count; i++)
				{
					Beams[i].AddSubBeam(subDevice.Beams[i]);
				}
				_subDevices.Add(subDevice);
			}

			// SubDevicesChanged is raised outside the lock. The list's own change callback has
			// already raised PropertyChanged.
			OnSubDevicesChanged();
		}

		/// <inheritdoc />
		public bool RemoveSubDevice(IDevice subDevice)
		{
			if (IsDisposed)
				throw new ObjectDisposedException(ToString());

			bool changed = false;

			lock (_subDevices) {
				if (_subDevices.Contains (subDevice)) {
					// Undoes the index-wise sub-beam pairing made in AddSubDevice before the
					// sub-device leaves the list.
					for (int i = 0; i < Beams.Count; i++) {
						Beams [i].RemoveSubBeam (subDevice.Beams [i]);
					}
					_subDevices.Remove (subDevice);
					changed = true;
				}
			}

			// An unregistered sub-device returns false and raises no event.
			if (changed) OnSubDevicesChanged ();

			return changed;
		}

		/// <inheritdoc />
		public IList<IDevice> SubDevices => new SynchronizedReadOnlyCollection<IDevice>(_subDevices, "SubDevices");

	    /// <inheritdoc />
		public ReadOnlyCollection<IGUIDevice> GUISubDevices
		{
			get { return SubDevices.Cast<IGUIDevice>().ToList().AsReadOnly(); }
		}

	    /// <inheritdoc />
	    public IDevice GetSubDevice(string id)
		{
		    if (id == null) throw new ArgumentNullException("id");
            lock (_subDevices) {
                // Case-sensitive ID match taken under the list lock. It returns null when no
                // sub-device has that ID.
                return _subDevices.FirstOrDefault(c => c.ID.Equals(id));
			}
		}
        #endregion
        #region Evaluate Device or subitem

		/// <inheritdoc />
		public bool executeProcedure(ProcedureMetadata procedure, IValueSource source, bool executeOnFreeze = true)
		{
            // executeOnFreeze defaults to true and is passed through unchanged to the registry.
            return procedureRegistry.executeProcedure(procedure, source, executeOnFreeze);
		}

		/// <inheritdoc />
		public Object lookupDevice(String[] parts, int pointer)
		{
            // parts is a path split into segments and pointer is the index of the current segment.
            // Example: ["DeviceBeam", "2"] with pointer 0 returns the GUI beam whose ID is "2". An
            // unmatched name falls through the remaining checks and ends in null.
            if (parts.Length == pointer)    // last item, no more Navigation requested
                return this;    // return this device

            if (parts[pointer].EqualsIgnoreCase("DeviceProperty", true))
            {
                // A section name with nothing after it returns the whole collection. For a named
                // property, resolution continues inside it from pointer + 2.
                if (parts.Length == pointer + 1) return this.GUIProperties;
                IDeviceProperty prop = Properties.FirstOrDefault(c => c.ID.Equals(parts[pointer + 1]));
                if (prop != null) return ((IDevicePropertyBase)prop).lookupDeviceProperty(parts, pointer + 2);
            }

			if(parts[pointer].EqualsIgnoreCase("DeviceBeam", true))
			{
				if(parts.Length == pointer+1) return GUIBeams;


				IGUIDeviceBeam beam = GUIBeams.FirstOrDefault(c => c.ID.Equals(parts[pointer+1]));
				if (beam != null)
					return beam;
			}

            if (parts[pointer].EqualsIgnoreCase("SubDevices", true))
            {
                // This branch returns SubDevices, the IDevice view, not the GUISubDevices list
                // used for the named lookup below.
                if (parts.Length == pointer + 1) return this.SubDevices;
                IGUIDevice dev = GUISubDevices.FirstOrDefault(c => c.ID.Equals(parts[pointer + 1]));
                if (dev != null) return dev;
            }
			return null;
		}

		/// <inheritdoc />
		public sealed override bool Equals(object obj)
		{
		    // Equality depends only on ID, so two device objects of any type with the same ID
		    // compare equal. The method is sealed so subclasses cannot change this.
		    return obj is IDevice && Equals(ID, ((IDevice) obj).ID);
		}

		/// <inheritdoc />
		public sealed override int GetHashCode()
		{
			// Matches Equals by hashing only the ID. The constructor guarantees the ID is never
			// null.
			return ID.GetHashCode();
		}
		#endregion

        #region load save device from project file
        /// <inheritdoc />
        public bool Dirty { get; protected set; }

        /// <inheritdoc />
        void ILumosSaveable.saveToManagedTree(ManagedTreeItem item, LumosIOContext context)
        {
            // Save order: the before-hook, the ID, all parameters, each sub-device, each beam, the
            // dirty reset, and then the after-hook.
            BeforeSaveHook(item, context);

            item.setValue("ID", ID);
            // Stores the current value of every entry in Parameters, read through getParameter, so
            // subclass and electrical parameters are saved too.
            item.AddChildren(ParameterStoreUtil.SaveParameters(Parameters, p => getParameter(p)));

			foreach (IDevice dev in SubDevices) {
				ManagedTreeItem subDevTree = new ManagedTreeItem ("SubDevice");
				subDevTree.setValue ("ParentDeviceID", ID);
				// The sub-device is written into a node named after its Type, wrapped in a
				// "SubDevice" node that records this device's ID. Loading reads the first child of
				// "SubDevice" to recreate it.
				ManagedTreeItem dummyTree = new ManagedTreeItem (dev.Type);
                dev.saveToManagedTree(dummyTree, context);
				subDevTree.AddChild (dummyTree);
				item.AddChild (subDevTree);
			}

			foreach (IDeviceBeam beam in Beams) {
				ManagedTreeItem beamItem = new ManagedTreeItem ("DeviceBeam");
                beam.saveToManagedTree(beamItem, context);
				item.AddChild (beamItem);
			}

		    // Dirty is cleared only when the context asks for it. Otherwise a saved device keeps
		    // its Dirty flag.
		    if (context.ResetDirty)
		    {
                Dirty = false;
		    }

            AfterSaveHook(item, context);
		}

        /// <summary>
        /// Hook is invoked before saving occurs
        /// </summary>
        /// <param name="item">item to which is saved</param>
        /// <param name="context">context how to save it</param>
        protected virtual void BeforeSaveHook (ManagedTreeItem item, LumosIOContext context)
        {
        }

	    /// <summary>
        /// Hook is invoked after saving occured
        /// </summary>
        /// <param name="item">item to which is saved</param>
        /// <param name="context">context how to save it</param>
        protected virtual void AfterSaveHook (ManagedTreeItem item, LumosIOContext context)
        {
        }

        /// <inheritdoc />
        void ILumosSaveable.loadFromManagedTree(ManagedTreeItem item, LumosIOContext context)
		{
            BeforeLoadHook(item, context);

			// Parameters are applied before any other child node, through setParameter. Unknown
			// names are logged at debug level. A missing file or an XML parse error becomes a
			// fatal IOError on the context instead of being thrown, so loading continues; other
			// exceptions still propagate.
			ParameterStoreUtil.LoadParameters(item.Children, delegate(string s, Object o) 
                    {
                        DeviceParameter p = this.WithName<DeviceParameter>(s, false);
                        if (p != null)
                        {
                            try
                            {
                                setParameter(p, o);
                            }
                            catch (System.IO.FileNotFoundException e)
                            {
                                context.PushIOError(new IOError(EErrorType.FATAL, Translatable._("Unable to find file: {0}", e.FileName), "Device", e)
                                {
                                    ErrorCause = ItemLoadException.MISSING_DDF_CAUSE + e.FileName
                                });

                            }
                            catch (XmlParseException e)
                            {
                                context.PushIOError(new IOError(EErrorType.FATAL, Translatable._("Error in XML File: {0}", e.Filename), "Device", e)
                                {
                                    ErrorCause = ItemLoadException.MISSING_DDF_CAUSE + e.Filename
                                });
                            }
                        }
                        else log.Debug("Unable to load Parameter \"{0}\" as Parameter was not found.", s);
                    });

			// Tracks legacy DeviceProperty names already seen. Only the first node with a given
			// name is loaded, and later ones are logged and skipped.
			HashSet<String> beamPropsSeen = new HashSet<String> ();

			foreach (ManagedTreeItem subitem in item.Children) {
				switch(subitem.Name) {
					case "DeviceProperty":
						// Per-device DeviceProperty nodes are accepted only from project files at
						// version 3 or lower. Newer files keep properties under their beams.
						if (context.ProjectFileVersion > 3)
							throw new ItemLoadException (Translatable._("DeviceProperty tree found for device {0}. Only possible with version <= 3",
                                Name));

						if (!subitem.hasValue<string> ("Name"))
							throw new ItemLoadException (Translatable._("Missing name of property for device {0}", Name));

						string propName = subitem.getValue<string> ("Name");
						if (beamPropsSeen.Contains (propName)) {
							log.Warn ("Ignoring second {0} property of device {1}", propName, Name);
							continue;
						}

						beamPropsSeen.Add (propName);

						// A legacy property is given to the first beam that owns a property with
						// the same PropertyName.
						IDeviceBeam propertyBeam = Beams.FirstOrDefault (c => c.Properties.Any (d => d.PropertyName.Equals (propName)));
						if (propertyBeam == null) {
							log.Error ("Ignoring {0} property for device {1}, because no beam with that property found", propName, Name);
							continue;
						}
						propertyBeam.loadFromManagedTree (subitem, context);
						break;
					case "DeviceBeam":
						if (!subitem.hasValue<uint>("BeamNumber"))
							throw new ItemLoadException (Translatable._("Missing BeamNumber, device {0}", Name));

						uint bn = subitem.getValue<uint> ("BeamNumber");
						// Beams are matched by BeamNumber. A number with no matching beam is only
						// logged.
						IDeviceBeam beam = Beams.FirstOrDefault (c => c.BeamNumber == bn);
						if (beam != null)
							beam.loadFromManagedTree (subitem, context);
						else
							log.Warn ("Ignoring not existing beam {0}", bn);
						break;
					case "Parameter":
						// Ignore Parameters because those are already loaded.
						break;
					case "SubDevice":
						ManagedTreeItem devTree = subitem.Children.FirstOrDefault();
						if (devTree == null)
							throw new ItemLoadException (Translatable._("No entry in SubDevice tree"));

						// The sub-device is created with this device as its parent and then loaded
						// from the whole "SubDevice" node. After that it is registered through
						// DeviceManager, not through AddSubDevice directly.
						IDevice dev = DeviceManager.getInstance ().createSavedInstance (devTree, context, this);
                        if (dev != null) {
                            dev.loadFromManagedTree (subitem, context);
						    // Add SubDevice
						    DeviceManager.getInstance().AddSubDeviceToDevice(dev, this);
					    }
					    else throw new ItemLoadException (Translatable._("Could not load subdevice of device {0}", Name));
						break;
					default:
						log.Debug ("Silently Ignoring Unknown ManagedTreeItem: {0}", subitem.Name);
						break;
					}
			}

		    // As with saving, Dirty is cleared only when the context requests it. The many setters
		    // called during loading would otherwise leave the device Dirty.
		    if (context.ResetDirty)
		    {
                Dirty = false;
		    }

            AfterLoadHook(item, context);
		}

        /// <summary>
        /// Hook is invoked before loading occurs
        /// </summary>
        /// <param name="item">item from which is loaded</param>
        /// <param name="context">context how to load it</param>
        protected virtual void BeforeLoadHook (ManagedTreeItem item, LumosIOContext context)
        {
        }

        /// <summary>
        /// Hook is invoked after loading occured
        /// </summary>
        /// <param name="item">item from which is loaded</param>
        /// <param name="context">context how to load it</param>
        protected virtual void AfterLoadHook (ManagedTreeItem item, LumosIOContext context)
        {
        }

		/// <summary>
		/// Parses information node.
		/// </summary>
		/// <param name="information">Information.</param>
		protected void parseInformationNode(XmlNode information)
		{
			// These flags ensure only the first electrical, lamp and physical node is parsed. Any
			// repeat is logged and skipped.
			bool electricalSeen = false;
			bool lampSeen = false;
			bool physicalSeen = false;

			foreach (XmlNode inNode in information.ChildNodes.GetChildNodes())
			{
				// Node names are compared in lower case, so "Author" and "AUTHOR" are both
				// accepted.
				switch (inNode.Name.ToLowerInvariant())
				{
					// parse author
					case "author":
						Author = inNode.InnerText;
						break;
					// parse Model
					case "modell":
						// The "modell" node is from German which is wrong
						log.Warn ("the XML Node \"{0}\" is bad English, please correct them! ", inNode.Name);
						// Both spellings set Model. If both appear, the one later in document
						// order wins.
						Model = inNode.InnerText;
						break;
					case "model":
						Model = inNode.InnerText;
						break;
					// parse Vendor
					case "vendor":
						Vendor = inNode.InnerText;
						break;
					// suppress the comment nodes
					case "comment":
						break;
					// parse Mode
					case "mode":
						Mode = inNode.InnerText;
						break;
					// Parse electrical Node
					case "electrical":
						if (!electricalSeen)
						{
							parseElectricalNode (inNode);
							electricalSeen = true;
						}
						else log.Warn("Already found an Electrical Node in <{0}> Node. Further Electrical Nodes will be ignored.", information.Name);
						break;
					case "lamp":
						if(!lampSeen)
						{
							parseLampNode(inNode);
							lampSeen = true;
						}
						else log.Warn("Already found a Lamp Node in <{0}> Node. Further Lamp Nodes will be ignored.", information.Name);
						break;
					case "physical":
						if(!physicalSeen)
						{
							parsePhysicalNode(inNode);
							physicalSeen = true;
						}
						else log.Warn("Already found a Physical Node in <{0}> Node. Further Physical Nodes will be ignored.", information.Name);
						break;
					default:
						// Subclasses claim device-specific nodes by returning true. The default
						// returns false, so the node is reported as unknown.
						if (!parseInformationChildNodeHook(inNode))
							log.Warn ("Ignoring unknown XML Node \"{0}\" in <{1}> Node!", inNode.Name, information.Name);
						break;
				}
			}
		}

		/// <summary>
		/// Parses the electrical node of the Device defintion file
		/// </summary>
		/// <param name="eNode">node</param>
		protected virtual void parseElectricalNode(XmlNode eNode)
		{
			// Only "static" and "dimmer" children are read, and other names are ignored without a
			// warning. An unparsable value is logged and leaves the earlier wattage in place.
			foreach (XmlNode childNode in eNode.ChildNodes.GetChildNodes()) {
				double tmp;
				switch (childNode.Name.ToLowerInvariant ()) {
					case "static":
						if (childNode.InnerText.TryConvertToDouble (out tmp))
							_electricalMetadata.StaticWattage = tmp;
						else
							log.Warn ("Invalid Static Node in <{0}> Node: {1}", eNode.Name, childNode.GetSelfAndParentsString ());
						break;
					case "dimmer":
						if (childNode.InnerText.TryConvertToDouble (out tmp))
							_electricalMetadata.DimmerWattage = tmp;
						else
							log.Warn ("Invalid Dimmer Node in <{0}> Node: {1}", eNode.Name, childNode.GetSelfAndParentsString ());
						break;
				}
			}
		}

		/// <summary>
		/// Parses the lamp node (only applicable, if a lamp is part of the fixture.
		/// </summary>
		/// <param name="eNode">node</param>
		protected virtual void parseLampNode(XmlNode eNode)
		{
		}

		/// <summary>
		/// Parses the physical node.
		/// </summary>
		/// <param name="eNode">node</param>
		protected virtual void parsePhysicalNode(XmlNode eNode)
		{
		}

	    /// <summary>
	    /// If some node needs to be parsed which is specific to some device it may be described in child devices.
	    /// </summary>
	    /// <param name="childNode">node being suspect</param>
	    /// <returns>true if the node was handled (and shall not be reported as being unknown)</returns>
	    protected virtual bool parseInformationChildNodeHook(XmlNode childNode)
	    {
	        return false;
	    }

		/// <summary>
		/// Parses the procedures node.
		/// </summary>
		/// <param name="procedures">Procedures.</param>
		protected void parseProcedureNode(XmlNode procedures)
		{
			foreach(XmlNode proc in procedures.ChildNodes.GetChildNodes())
			{
				// The factory returns null for nodes it cannot build. A duplicate procedure name
				// is turned into an XmlParseException that points at the offending node.
				IHalProcedure procedure = ProcedureFactory.getInstance().createProcedure(proc, this);
				if (procedure != null)
				{
				    try
				    {
                        AddProcedure(procedure);
				    }
				    catch (AlreadyRegisteredException)
				    {
				        throw XmlParseExceptionFactory.NodeAlreadyDefined(procedure.Name, proc);
				    }
				}
				else
				{
					log.Warn ("Ignoring unknown XML Node \"{0}\" in <{1}> Node!", proc.Name, procedures.Name);
				}
			}
		}

		/// <summary>
		/// The registry throws AlreadyRegisteredException for a duplicate name. parseProcedureNode
		/// catches it, but other callers must handle it themselves.
		/// </summary>
		protected void AddProcedure(IHalProcedure procedure)
		{
			procedureRegistry.AddProcedure(procedure);
		}
		#endregion

		#region Device parameters

		/// <inheritdoc />
		public List<DeviceParameter> Parameters
		{
			get
			{
				// Built fresh on each read: the four base parameters first, then subclass
				// parameters with null entries dropped, then the electrical ones.
				List<DeviceParameter> parameters = new List<DeviceParameter>
				{
					new DeviceParameter(ParameterBase.PARA_NAME, typeof(string)),
					new DeviceParameter(DeviceParameter.PARA_DEVICE_NUMBER, typeof(uint), EGenericParameterOptions.Optional),
					new DeviceParameter(DeviceParameter.PARA_DEVICE_IMAGE, typeof(DeviceImage)),
					new DeviceParameter(DeviceParameter.PARA_DEVICE_ENABLED, typeof(bool))
				};

				IEnumerable<DeviceParameter> additionalParameters = ParametersInternal;
				if (additionalParameters != null) parameters.AddRange(additionalParameters.NotNull());

				parameters.AddRange(_electricalMetadata.Parameters);

				return parameters;
			}
		}

	    /// <summary>
	    /// Specific parameters added from inheriting classes that add additional parameters to the AbstractDevice's set
	    /// </summary>
	    protected virtual IEnumerable<DeviceParameter> ParametersInternal {
	        get { return null; }
		}

		/// <inheritdoc />
		public Object getParameter(DeviceParameter parameter)
		{
			if (parameter == null)
				throw new ArgumentNullException();

			// Electrical parameters are routed to the electrical metadata before any name check.
			var eParameter = parameter as ElectricalParameter;
			if (eParameter != null)
			{
				return _electricalMetadata.getParameter(eParameter);
			}

			string p_name = parameter.Name;

			// Names are compared with static Equals, so a null name matches none of these and
			// falls through to getParameterInternal.
			if(Equals(p_name, ParameterBase.PARA_NAME))				return Name;
			if(Equals(p_name, DeviceParameter.PARA_DEVICE_NUMBER))		return Number;
			if(Equals(p_name, DeviceParameter.PARA_DEVICE_IMAGE))		return Image;
			if(Equals(p_name, DeviceParameter.PARA_DEVICE_ENABLED))		return Enabled;
			// The fallback for subclass parameters. The base version returns null for any name it
			// does not know.
			return getParameterInternal(parameter);
		}

	    /// <summary>
	    /// Return a single parameter of an inheriting class that implemented special parameters
	    /// </summary>
	    /// <param name="parameter">parameter to ask for</param>
	    /// <returns>the value or null</returns>
	    protected virtual object getParameterInternal(DeviceParameter parameter)
	    {
	        return null;
	    }

		/// <inheritdoc />
		public bool testParameter(DeviceParameter parameter, Object value)
		{
			if (parameter == null)
				throw new ArgumentNullException();

			var eParameter = parameter as ElectricalParameter;
			if (eParameter != null)
			{
				return _electricalMetadata.testParameter(eParameter, value);
			}

			string p_name = parameter.Name;

			if (Equals(p_name, ParameterBase.PARA_NAME))
				return !String.IsNullOrWhiteSpace(value as string);
			if(Equals(p_name, DeviceParameter.PARA_DEVICE_NUMBER))
			{
				uint? number = value.TryConvertToUInt32();
				// null or 0 not allowed
				if ((number == null) || (number == 0))
					return false;

				// The uniqueness check skips this device's own ID, so re-assigning a device its
				// current number passes. A conflict throws and names the device that already holds
				// the number.
				if (DeviceManager.getInstance().IsDeviceNumberUnique(number.Value, ID))
					return true;

                IDevice dev = DeviceManager.getInstance().GetDeviceByDeviceNumber(number.Value);

				throw new ArgumentException(p_name + " is already in use by " + dev.Name + "!");
			}
			// Names not handled here go to the subclass hook, which accepts everything by default.
			return testParameterInternal(parameter, value);
		}

        /// <summary>
        /// Return if a certain parameter does apply to its special support
        /// </summary>
        /// <param name="parameter">parameter to test</param>
        /// <param name="value">value to specifically test</param>
        /// <returns>true if the value is currently supported by testing the criteria</returns>
	    protected virtual bool testParameterInternal(DeviceParameter parameter, object value)
	    {
	        return true;
	    }

		/// <summary>
		/// Electrical parameters raise only ConsumptionChanged. The four base names always count as
		/// changed, even when the setter ignores an equal value, so ParameterChanged fires anyway.
		/// A value of the wrong type throws InvalidCastException from the casts.
		/// </summary>
		public bool setParameter(DeviceParameter parameter, Object value)
		{
			if (parameter == null)
				throw new ArgumentNullException();

			var eParameter = parameter as ElectricalParameter;
			if (eParameter != null)
			{
				bool result = _electricalMetadata.setParameter(eParameter, value);
				if (result) OnConsumptionChanged();
				return result;
			}

			string p_name = parameter.Name;
			bool changed = false;

			if (Equals(p_name, ParameterBase.PARA_NAME)) { changed = true; Name = (string)value;}
			else if( Equals(p_name, DeviceParameter.PARA_DEVICE_NUMBER)) { changed = true; Number = (uint)value;}
			else if( Equals(p_name, DeviceParameter.PARA_DEVICE_IMAGE)) { changed = true; Image = (DeviceImage)value;}
			else if (Equals(p_name, DeviceParameter.PARA_DEVICE_ENABLED)) { changed = true; Enabled = (bool)value; }
			else
			{
				object valueToSend;
			    changed = setParameterInternal (parameter, value, out valueToSend);
				// When the subclass reports a replacement value, the event carries that value
				// instead of the one passed in.
				if (valueToSend != null) value = valueToSend;
			}

			// The event is raised under the name "Parameter" and goes through OnPropertyChanged,
			// so it also sets Dirty.
			if (changed) OnPropertyChanged (new ParameterChangedEventArgs("Parameter", parameter, value));
			return changed;
		}

        /// <summary>
        /// Hook for allowing sublayered devices to set their own parameters
        /// </summary>
        /// <param name="parameter">parameter to set</param>
        /// <param name="value">value to set</param>
        /// <param name="valueToSend">if the value is not supposed to the setParameter function, use this for returning the current value</param>
        /// <returns>true if value was changed</returns>
	    protected virtual bool setParameterInternal(DeviceParameter parameter, object value, out object valueToSend)
	    {
	        // By default nothing is handled, so unknown parameters report no change and raise no
	        // event.
	        valueToSend = null;
	        return false;
	    }

		#endregion

        #region Actions
		/// <inheritdoc />
		public void blackout (IMixerRegister targetRegister)
		{
			// A disabled device writes nothing into targetRegister. When enabled, each beam blacks
			// itself out into that register.
			if (Enabled) {
				foreach (IDeviceBeam beam in Beams)
				{
					beam.blackout(targetRegister);
				}
			}
		}

		/// <inheritdoc />
		public void highlight(IMixerRegister targetRegister)
		{
			// Like blackout, this does nothing while disabled and otherwise asks each beam to
			// highlight into targetRegister.
			if (Enabled) {
				foreach (IDeviceBeam beam in Beams)
				{
					beam.highlight(targetRegister);
				}
			}
		}


		#endregion


		#region IDisposable
		/// <summary>
		/// Releases all resource used by this object.
		/// </summary>
		/// <param name="disposing"><c>true</c> if unmanaged resources should be released.</param>
        protected override void DisposeHook (bool disposing)
        {
            // Order: base hook, then shutdown, whose errors are logged and swallowed so disposal
            // continues, then beams, then sub-devices, then debug tracing, and finally the
            // Disposed event.
            base.DisposeHook(disposing);
			// shutdown this device
            try { shutdown(); }
            catch (Exception e) { log.Error("Error when Disposing Device {1}, ID: {0}.", e, ID, Name); }

		    // Beams and sub-devices are disposed whatever the disposing flag says.
		    foreach (IDeviceBeam beam in Beams) beam.Dispose();
            foreach (IDevice subDev in SubDevices) subDev.Dispose();

            if (disposeLog.IsDebugEnabled)
            {
				// The stack trace is built only when debug logging is enabled for the dispose
				// logger.
				StackTrace theCurrTrace = new StackTrace(true);

				string parentDevName = ParentDevice != null ? ParentDevice.Name : "Unknown";

				if (!IsSubDevice) disposeLog.Debug("Device \"{0}\" disposed. Trace: {1}", Name, theCurrTrace);
				else disposeLog.Debug("SubDevice \"{0}\" in Device \"{1}\" disposed. Trace: {2}", Name, parentDevName, theCurrTrace);
            }

		    // Disposed is raised last, after every beam and sub-device has been disposed.
		    if (Disposed != null) Disposed(this, EventArgs.Empty);
        }

		/// <inheritdoc />
		public virtual void initialize()
		{
			// Each beam is initialized before the device reports itself Initialized, so an
			// exception from a beam leaves the flag false.
			foreach (IDeviceBeam beam in Beams)
			{
				beam.initialize();
			}
			Initialized = true;
		}

		/// <inheritdoc />
		public virtual void shutdown()
		{
			// The flag is cleared before the beams are shut down, so a failing beam still leaves
			// the device marked uninitialized.
			Initialized = false;
			foreach (IDeviceBeam beam in Beams)
			{
				beam.shutdown();
			}
		}

	    public virtual int SaveLoadOrder
		{
			get { return 0; }
		}

		public override string ToString()
		{
			// Also used as the message of every ObjectDisposedException thrown by this class.
			return Type + ": " + Name;
		}

		void Beam_PropertyChanged(object sender, PropertyChangedEventArgs args)
		{
			// Beam changes only mark the device Dirty. They are not forwarded as PropertyChanged.
			Dirty = true;
		}

		protected virtual void OnConsumptionChanged()
		{
			if (ConsumptionChanged != null)
				ConsumptionChanged(this, EventArgs.Empty);
		}

		protected virtual void OnPropertyChanged(PropertyChangedEventArgs args)
		{
			// Dirty is set even when there are no subscribers, and before any handler runs.
			Dirty = true;
			if (PropertyChanged != null)
				PropertyChanged(this, args);
		}

		protected virtual void OnSubDevicesChanged()
		{
			if (SubDevicesChanged != null)
				SubDevicesChanged(this, EventArgs.Empty);
		}

	    protected virtual void OnEnabledChanged()
	    {
	        if (EnabledChanged != null)
	            EnabledChanged(this, EventArgs.Empty);
	    }
		#endregion

        #region Abstract Properties

        /// <inheritdoc />
        public abstract String Type { get; }

        #endregion

        #region global context       

        /// <inheritdoc />
        public virtual IEnumerable<ResourceReference> ProjectReferences
        {
            get
            {
                List<ResourceReference> list = new List<ResourceReference>();
                if (Image != null)
                    list.Add(new ResourceReference(EResourceDataType.DEVICE_IMAGE, Image.Image));

                foreach (IDeviceBeam beam in Beams)
                    list.AddRange(beam.ProjectReferences.NullToEmpty());

                foreach (IDevice subDevice in SubDevices)
                    list.AddRange(subDevice.ProjectReferences.NullToEmpty());

                return list;
            }
        }

        #endregion

        #endregion

        #endregion

		#region IGUIDevice

		/// <inheritdoc />
		public double Intensity
		{
            get
            {
                lock(_intensityCallbacks) {
                    // The product of all registered factors, or 1.0 when there are none. Example:
                    // callbacks returning 0.5 and 0.8 give 0.4. The callbacks run while the lock
                    // is held.
                    if (_intensityCallbacks.Empty()) return 1.0;

                    double intensity = 1.0;
                    foreach (Func<IDeviceOrGroup, double> callback in _intensityCallbacks.Values)
                        intensity *= callback(this);
                    return intensity;
                }
            }
		}


		/// <inheritdoc />
		public void RegisterIntensityCallback (Object key, Func<IDeviceOrGroup, double> callback)
		{
			if (key == null)
				throw new ArgumentNullException ("key");
			if (callback == null)
				throw new ArgumentNullException ("callback");

		    // Registering with an existing key overwrites the earlier callback instead of adding a
		    // second factor.
		    lock(_intensityCallbacks) _intensityCallbacks[key] = callback;
		}


		/// <inheritdoc />
		public void DeregisterIntensityCallback (Object key)
		{
			if (key == null)
				throw new ArgumentNullException ("key");

			// Removing a key that was never registered does nothing.
			lock (_intensityCallbacks) _intensityCallbacks.Remove (key);
		}

		#endregion

		private void ElectricityBridge_ConsumptionChanged(object sender, EventArgs e)
		{
			// Every bridge change is forwarded as this device's ConsumptionChanged, without saying
			// which beam changed.
			OnConsumptionChanged();
		}
        #region IElectricitySupport
        /// <inheritdoc />
        double IElectricityConsumer.ConsumptionInWatts
        {
			get
			{
				// Static wattage plus an equal share of dimmer wattage per bridge, scaled by each
				// bridge's factor. Example: static 20, dimmer 600, three bridges give 200 each;
				// factors 1, 0.5 and 0 give 300, so the total is 320. With no bridges or no dimmer
				// wattage, only the static part counts.
				double result = _electricalMetadata.StaticWattage;
				if (beamBridges.Count > 0 && _electricalMetadata.DimmerWattage > 0)
				{
					double partConsumption = _electricalMetadata.DimmerWattage / beamBridges.Count;

					double beamConsumption = beamBridges.Sum(c => partConsumption * c.ConsumptionFactor);

					result += beamConsumption;
				}

				return result;
			}
        }

        #endregion

		#endregion

    }
}
