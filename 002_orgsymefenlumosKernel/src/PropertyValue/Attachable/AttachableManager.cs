/*
 * Keeps a process-wide registry of attachable providers and saved attachable presets. Requests to
 * create instances or adapters, or to check attachment, go to the provider whose type names
 * include the metadata's type. Each preset pairs an AttachablePresetMetadata (group "Saved", a
 * GUID SavedID) with an AttachableParameterBag. createNewInstance applies a preset's parameters to
 * the fresh instance, and getAttachablePrototype caches one instance per SavedID. Presets are read
 * from the "Default" file and then from the main file when the service starts, and written back
 * when it stops, all under the savedMetadata lock. Default values are stored per attachable and
 * property type, and AttachableDefaultValueBag decides whether an entry applies to the parent
 * property or to named sub-properties.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Drawing;
using System.Linq;
using LumosLIB.Kernel;
using LumosLIB.Tools;
using org.symefen.lumos.Kernel.DeviceProperties;
using org.symefen.lumos.Kernel.DeviceProperties.Base;
using org.symefen.lumos.Kernel.Exceptions;
using org.symefen.lumos.Kernel.Messaging;
using org.symefen.lumos.Kernel.Messaging.Message;
using org.symefen.lumos.Kernel.Messaging.Producer;
using org.symefen.lumos.Kernel.Naming;
using org.symefen.lumos.Kernel.PropertyType;
using org.symefen.lumos.Kernel.PropertyValue.Attachable.Adapter;
using org.symefen.lumos.Kernel.PropertyValue.Effect;
using org.symefen.lumos.Kernel.Resource;
using org.symefen.lumos.Kernel.Run;
using org.symefen.lumos.Kernel.Scene.Fanning;
using org.symefen.lumos.Kernel.Settings;

namespace org.symefen.lumos.Kernel.PropertyValue.Attachable {
    /// <summary>
    /// Only one instance exists: the constructor is private and getInstance returns the eagerly
    /// created static field. State is guarded by three separate locks: registeredProviders,
    /// savedMetadata (which also covers _prototypes) and attachableDefaultValues.
    /// </summary>
    public sealed class AttachableManager : AbstractManagerAndService, ILumosManager, IManager, ILumosService, IService, IMessageProducer {
        private static readonly AttachableManager instance = new AttachableManager();
        private const string SAVED_GROUP_TYPE = "Saved";
        private const string SAVED_PARAMETER_TYPE = "SavedParameter";
        /// <summary>
        /// Main preset file; its Name prefixed with "Default" gives the second file, which
        /// loadSavedAttachables reads first.
        /// </summary>
        private static readonly LumosResourceMetadata savedAttachablesFile = new LumosResourceMetadata("SavedAttachables.xml", ELumosResourceType.Persistent);
        private readonly List<IAttachableProvider> registeredProviders = new List<IAttachableProvider>();
        /// <summary>
        /// Saved presets: each key's SavedID identifies the preset and each value holds its source
        /// metadata and parameters. Lookups by ID scan the keys, so an ID is expected to appear at
        /// most once.
        /// </summary>
        private readonly Dictionary<AttachablePresetMetadata, AttachableParameterBag> savedMetadata = new Dictionary<AttachablePresetMetadata, AttachableParameterBag>();
        /// <summary>
        /// Prototype instances keyed by SavedID, filled by getAttachablePrototype and dropped by
        /// deleteAttachablePreset.
        /// </summary>
        private readonly Dictionary<string, IPropertyAttachable> _prototypes = new Dictionary<string, IPropertyAttachable>();
        /// <summary>
        /// Default value entries in registration order; getAttachableDefaultValue returns the first
        /// matching one, so earlier entries win.
        /// </summary>
        private readonly List<AttachableDefaultValueBag> attachableDefaultValues = new List<AttachableDefaultValueBag>(64);

        /// <summary>
        /// Raised with the "Saved" group type when a preset is added, deleted or renamed.
        /// </summary>
        public event LumosMessageEvent OnAttachableGroupChanged;

        /// <summary>
        /// Raised when replaceAttachablePreset swaps the parameters of an existing preset.
        /// </summary>
        public event LumosMessageEvent OnAttachableSavedParameterChanged;

        private AttachableManager() {
        }

        public static AttachableManager getInstance() {
            return instance;
        }

        string IMessageProducer.ProducerID {
            get {
                return "AttachableManager";
            }
        }

        public void registerAttachableProvider(IAttachableProvider provider) {
            if(provider == null)
                throw new ArgumentNullException("provider");

            lock(registeredProviders) {
                // Collects every type name already claimed. If any of the new provider's names is
                // taken, the exception leaves the list unchanged, so registration is all or
                // nothing. This keeps each type name owned by at most one provider, which
                // getAttachableProvider relies on.
                var regProps = registeredProviders.SelectMany(c => c.AttachableTypeNames).ToHashSet();
                foreach (var type in provider.AttachableTypeNames) {
                    if(regProps.Contains(type))
                        throw new AlreadyRegisteredException("A Provider for the Typename " + type + " is already registered.");
                }
                registeredProviders.Add(provider);
            }
        }

        /// <summary>
        /// Builds a new list on each read: all providers' attachables followed by one entry per
        /// saved preset. Later registrations or preset changes do not show in a list already
        /// returned.
        /// </summary>
        public ReadOnlyCollection<AttachableMetadata> AvailableAttachables {
            get {
                var lst = new List<AttachableMetadata>();
                lock(registeredProviders) {
                    foreach (var provider in registeredProviders) lst.AddRange(provider.AvailableAttachables);
                }
                lock(savedMetadata) {
                    foreach (var metadata in savedMetadata.Keys) lst.Add(metadata);
                }
                return lst.AsReadOnly();
            }
        }

        private IAttachableProvider getAttachableProvider(string type) {
            lock(registeredProviders) {
                // Returns the first provider in registration order that claims the type, or null
                // when none does.
                return registeredProviders.FirstOrDefault(s => s.AttachableTypeNames.Contains(type));
            }
        }

        public IPropertyAttachable createNewInstance(AttachableMetadata data) {
            if(data == null)
                throw new ArgumentNullException("data");
            // Returns null when no provider claims data.Type. For a preset, the bag is found by
            // dictionary key equality with data, and each non-null parameter is pushed into the
            // new instance. A parameter the instance rejects is logged and skipped rather than
            // failing the call.
            IAttachableProvider provider = getAttachableProvider(data.Type);
            if(provider != null) {
                IPropertyAttachable ret = provider.createNewInstance(data);
                var savedData = data as AttachablePresetMetadata;
                AttachableParameterBag bag = null;
                if(savedData != null) {
                    lock(savedMetadata) {
                        savedMetadata.TryGetValue(savedData, out bag);
                    }
                }
                if(bag != null) {
                    foreach (string param in bag.Parameters) {
                        var parameter = bag.GetParameter(param);
                        if(parameter != null && !ret.setPresetParameter(param, parameter))
                            log.Warn("Attachable Preset Parameter {0} for {1} could not be set!", param, savedData.DisplayName);
                    }
                }

                return ret;
            }
            return null;
        }

        public IPropertyAttachable createSavedInstance(ManagedTreeItem item, LumosIOContext context) {
            string type;
            // Type is required; when IsAdapterFor is also present it replaces Type for choosing
            // the provider. ItemLoadException from the provider is logged and rethrown, while
            // other exceptions pass through unlogged. A missing provider or a missing Type throws
            // ItemLoadException.
            if(item.hasValue<string>("Type")) {
                type = item.getValue<string>("Type");
                if(item.hasValue<string>("IsAdapterFor"))
                    type = item.getValue<string>("IsAdapterFor");

                IAttachableProvider provider = getAttachableProvider(type);
                if(provider != null) {
                    IPropertyAttachable att;
                    try {
                        att = provider.createSavedInstance(item, context);
                    }
                    catch(ItemLoadException e) {
                        log.Error("Error creating Saved Instance in Provider {0}: {1}", provider.GetType().Name, e.Message);
                        throw;
                    }
                    return att;
                } else throw ItemLoadException.UnableToLoad("AttachableProvider", "Type: " + type);
            } else throw ItemLoadException.UnableToLoadIn("Type", "PropertyAttachable", "AttachableManager");
        }

        public bool canAttachTo(AttachableMetadata data, IDevicePropertyBase destProperty) {
            IAttachableProvider provider = getAttachableProvider(data.Type);
            if(provider != null) {
                // Presets pass their bag, looked up by SavedID, so the provider can judge with the
                // saved parameters; the bag is null if the ID is no longer saved. Plain metadata
                // passes null, and an unclaimed type yields false.
                if(data is AttachablePresetMetadata) {
                    var bag = getAttachablePreset(((AttachablePresetMetadata)data).SavedID);
                    return provider.canAttachTo(data, bag, destProperty);
                } else {
                    return provider.canAttachTo(data, null, destProperty);
                }
            }
            return false;
        }

        public IPropertyValueFilterAdapter getAdapterInstance(IPropertyAttachable attachable, IDevicePropertyBase destProperty) {
            // The attachable must implement IGUIPropertyAttachable, since the cast throws
            // InvalidCastException otherwise. Its Type picks the provider, and null is returned
            // when no provider claims it.
            IAttachableProvider provider = getAttachableProvider(((IGUIPropertyAttachable)attachable).Type);
            if (provider != null) return provider.createAdapter(attachable, destProperty);
            return null;
        }

        public bool saveAttachablePreset(AttachableParameterBag bag) {
            if(bag == null)
                throw new ArgumentNullException("bag");
            lock(savedMetadata) {
                // Each call creates a new preset with a fresh GUID as SavedID, so saving the same
                // bag twice gives two presets. Name, type, image, cardinality and animation
                // support are copied from the bag's source, while the group becomes "Saved". The
                // event is raised while the lock is still held, so handlers run under it.
                var metadata = new AttachablePresetMetadata(bag.Source.Name, bag.Source.Type, SAVED_GROUP_TYPE, bag.Source.ImageFile, Guid.NewGuid().ToString(), bag.Source.Cardinality) {
                    SupportsAnimation = bag.Source.SupportsAnimation
                };
                savedMetadata[metadata] = bag;

                if(OnAttachableGroupChanged != null)
                    OnAttachableGroupChanged(new GenericStringMessage("", SAVED_GROUP_TYPE));

                return true;
            }
        }

        public AttachableParameterBag getAttachablePreset(string id) {
            if(id == null)
                throw new ArgumentNullException("id");
            lock(savedMetadata) {
                // Matches on SavedID by scanning all keys. No match gives null, and
                // SingleOrDefault throws InvalidOperationException if two keys share the ID.
                return savedMetadata.Where(c => Equals(c.Key.SavedID, id)).Select(c => c.Value).SingleOrDefault();
            }
        }

        public bool replaceAttachablePreset(string id, AttachableParameterBag bag) {
            if(id == null)
                throw new ArgumentNullException("id");
            if(bag == null)
                throw new ArgumentNullException("bag");
            lock(savedMetadata) {
                // Only the value is replaced; the key keeps its SavedID and display name. Returns
                // false without raising the event when the ID is unknown.
                AttachablePresetMetadata metadata = savedMetadata.Where(c => Equals(c.Key.SavedID, id)).Select(c => c.Key).SingleOrDefault();
                if(metadata != null) {
                    savedMetadata[metadata] = bag;
                    if(OnAttachableSavedParameterChanged != null)
                        OnAttachableSavedParameterChanged(new GenericStringMessage("", SAVED_PARAMETER_TYPE));
                }
                return metadata != null;
            }
        }

        public bool deleteAttachablePreset(string id) {
            if(id == null)
                throw new ArgumentNullException("id");
            lock(savedMetadata) {
                // Removing from the dictionary inside the foreach works only because the method
                // returns right after, before the enumerator moves again. The cached prototype for
                // the ID is dropped too, so getAttachablePrototype cannot later return the deleted
                // preset's instance.
                foreach (AttachablePresetMetadata meta in savedMetadata.Keys) {
                    if (id.Equals(meta.SavedID)) {
                        savedMetadata.Remove(meta);
                        _prototypes.Remove(id);
                        if (OnAttachableGroupChanged != null) OnAttachableGroupChanged(new GenericStringMessage("", SAVED_GROUP_TYPE));
                        return true;
                    }
                }
            }
            return false;
        }

        public bool setAttachablePresetName(string id, string name) {
            if (id == null)
                throw new ArgumentNullException("id");
            lock(savedMetadata) {
                // Renames the key in place; name is not checked for null. Returns false when no
                // preset has the ID.
                foreach (AttachablePresetMetadata meta in savedMetadata.Keys) {
                    if (id.Equals(meta.SavedID)) {
                        meta.DisplayName = name;
                        if (OnAttachableGroupChanged != null) OnAttachableGroupChanged(new GenericStringMessage("", SAVED_GROUP_TYPE));
                        return true;
                    }
                }
            }
            return false;
        }

        public IPropertyAttachable getAttachablePrototype(string id) {
            IPropertyAttachable att;
            // The prototype cache is read and written under the preset list's lock. An
            // ID whose preset has no provider leaves att null and is not cached, so each later
            // call tries again.
            lock(savedMetadata) {
                if(_prototypes.TryGetValue(id, out att))
                    return att;
            }
            // On a cache miss the preset is built through createNewInstance, so the prototype
            // carries the saved parameters. An unknown ID returns null.
            var bag = getAttachablePreset(id);
            if (bag != null)
                att = createNewInstance(bag.Source);
            if(att != null) {
                lock(savedMetadata) {
                    _prototypes[id] = att;
                }
            }
            return att;
        }

        /// <summary>
        /// Appends an entry without replacing earlier ones for the same types. Since lookups take
        /// the first match, a later entry only takes effect where no earlier one matches.
        /// </summary>
        public void setAttachableDefaultValue<TAttachable, TDeviceProperty>(object value, EAttachableDefaultValueUsageBehaviour behaviour, params string[] forSubs) where TDeviceProperty : IDeviceProperty where TAttachable : IPropertyAttachable {
            lock(attachableDefaultValues) {
                var bag = new AttachableDefaultValueBag(typeof(TDeviceProperty), typeof(TAttachable), value, behaviour, forSubs);
                attachableDefaultValues.Add(bag);
            }
        }

        public object getAttachableDefaultValue(Type attachableType, Type propertyType, string forSub = null) {
            if (attachableType == null) throw new ArgumentNullException("attachableType");
            if (propertyType == null) throw new ArgumentNullException("propertyType");

            lock (attachableDefaultValues) {
                // Keeps entries whose types match the stored attachable and property types through
                // inherritsType. With a sub-property name, an entry applies when it allows
                // sub-properties and either lists no names or lists that one. Without a name, only
                // entries allowing the parent property apply. The first survivor in registration
                // order gives the value, or null when none matches.
                var res = attachableDefaultValues.Where(c => attachableType.inherritsType(c.AttachableType) && propertyType.inherritsType(c.PropertyType));
                if (forSub != null) res = res.Where(c => c.ForSubProperty(forSub));
                else res = res.Where(c => c.AllowParentProperty);
                var bag = res.FirstOrDefault();
                return bag != null ? bag.Value : null;
            }
        }

        /// <summary>
        /// A failure to load presets is logged and does not stop the service from starting; presets
        /// added before the failure stay in the dictionary.
        /// </summary>
        void IService.startService() {
            try {
                loadSavedAttachables();
            }
            catch(Exception e) {
                log.Error("Unable to load Attachable Presets: {0}", e, e.Message);
            }
            base.startService();
        }

        void IService.stopService() {
            // Saving happens after the base stop, and a save failure is only logged.
            base.stopService();
            try {
                saveSavedAttachables();
            }
            catch(Exception e) {
                log.Error("Unable to save Attachable Presets: {0}", e, e.Message);
            }
        }

        bool IManager.IsInitialized
        {
            get { return base.IsInitialized; }
        }

        string IService.ServiceName
        {
            get { return base.ServiceName; }
        }

        bool IService.IsStarted
        {
            get { return base.IsStarted; }
        }

        ReadOnlyCollection<Type> IService.ServiceDependencies
        {
            get {
                // ResourceManager is listed because presets are loaded and saved through it during
                // start and stop.
                var dependencies = new List<Type> {typeof (ResourceManager)};
                return dependencies.AsReadOnly();
            }
        }

        void IManager.initialize() {
            // Registers the "AttachableManager" naming path handled by lookupAttachableManager,
            // and this message producer. It then seeds colour defaults for effects on
            // ColorProperty: the RGB channel sub-properties get black and the CMY channels white.
            // Hue, Value and Saturation get their own entries, and only the Hue entry uses Both.
            NamingManager.getInstance().registerMapping("AttachableManager", lookupAttachableManager);
            MessageManager.getInstance().registerMessageProducer(this);
            this.setAttachableDefaultValue<IPropertyValueEffect, ColorProperty>(
                LumosColor.FromColor(Color.Black),
                EAttachableDefaultValueUsageBehaviour.ForSubs,
                ColorConstants.KnownColorChannels.AllRGBChannelEnumerable().ToArray()
                );
            this.setAttachableDefaultValue<IPropertyValueEffect, ColorProperty>(
                LumosColor.FromColor(Color.White),
                EAttachableDefaultValueUsageBehaviour.ForSubs,
                ColorConstants.KnownColorChannels.CMYChannelEnumerable().ToArray()
                );
            this.setAttachableDefaultValue<IPropertyValueEffect, ColorProperty>(
                LumosColor.FromColor(Color.Red),
                EAttachableDefaultValueUsageBehaviour.Both,
                "Hue"
                );
            this.setAttachableDefaultValue<IPropertyValueEffect, ColorProperty>(
                new LumosColor {Value = 0, Saturation = 1, Hue = 0},
                EAttachableDefaultValueUsageBehaviour.ForSubs,
                "Value"
                );
            this.setAttachableDefaultValue<IPropertyValueEffect, ColorProperty>(
                new LumosColor {Value = 1, Saturation = 0, Hue = 0},
                EAttachableDefaultValueUsageBehaviour.ForSubs,
                "Saturation"
                );

            initializeManager();
        }

        void IManager.shutdown() {
            shutdownManager();
            NamingManager.getInstance().deregisterMapping("AttachableManager");
            // NotRegisteredException is ignored so shutdown finishes even when the producer is not
            // registered.
            try {
                MessageManager.getInstance().deregisterMessageProducer(this);
            }
            catch(NotRegisteredException) {
            }
        }

        ReadOnlyCollection<Type> IManager.ManagerDependencies
        {
            get {
                var dependencies = new List<Type> {
                    typeof (NamingManager),
                    typeof (ResourceManager),
                    typeof (MessageManager),
                    typeof (FannedValueManager),
                    typeof (SettingsManager)
                };
                return dependencies.AsReadOnly();
            }
        }

        private void loadSavedAttachables() {
            lock(savedMetadata) {
                // The "Default" file is read first and the main file second, so an entry in the
                // main file whose key equals one from the default file replaces it. The lock is
                // held across both files. loadAttachableMetadata reads AvailableAttachables, which
                // takes the same lock again on this thread; that is allowed because C# locks are
                // reentrant.
                loadSavedAttachablesFile("Default" + savedAttachablesFile.Name);
                loadSavedAttachablesFile(savedAttachablesFile.Name);
            }
        }

        private void loadSavedAttachablesFile(string filename) {
            LumosResourceMetadata fallbackFile = new LumosResourceMetadata(filename, ELumosResourceType.Persistent);
            // A missing file is skipped without logging.
            if (ResourceManager.getInstance().existsResource(EResourceType.Data, fallbackFile)) {
                var metadata = ResourceManager.getInstance().loadResource(EResourceAccess.ReadOnly, EResourceType.Data, ELoadFlags.Managed, fallbackFile);
                // Each SavedAttachable needs a Meta child for the preset and a Bag child holding
                // its own Meta for the source attachable. An entry lacking any of these is logged
                // at debug level and skipped.
                foreach (var savedItem in metadata.ManagedData.GetChildren("SavedAttachable")) {
                    var itemMeta = savedItem.GetChild("Meta");
                    var itemBag = savedItem.GetChild("Bag");
                    var itemAMeta = itemBag != null ? itemBag.GetChild("Meta") : null;

                    if (itemMeta == null) {
                        log.Debug("Unable to load SavedAttachable because Metadata is not defined!");
                        continue;
                    }
                    if (itemBag == null) {
                        log.Debug("Unable to load SavedAttachable because Bag is not defined!");
                        continue;
                    }
                    if (itemAMeta == null) {
                        log.Debug("Unable to load Bag because Metadata is not defined!");
                        continue;
                    }

                    AttachableMetadata ameta;
                    try {
                        // A bad source Meta skips only this entry, not the rest of the file.
                        ameta = loadAttachableMetadata(itemAMeta);
                    }
                    catch(ItemLoadException e) {
                        log.Debug("Unable to load Attachable Metadata: {0}", e.Message);
                        continue;
                    }

                    var abag = new AttachableParameterBag(ameta);
                    // loadAttachableMetadata returns null when no available attachable has the
                    // stored name and type, and the entry is dropped here when the bag's Source is
                    // null. Because AvailableAttachables includes presets, a match can also be a
                    // preset loaded earlier.
                    if (abag.Source != null) {
                        // A missing SavedID throws ItemLoadException, which is not caught here. It
                        // ends this file's load and reaches startService's handler.
                        var meta = loadAttachablePresetMetadata(itemMeta, abag.Source);
                        bool hadFailed = false;


                        // Any parameter without Name or Value discards the whole preset, including
                        // parameters already set from this entry.
                        foreach (var param in itemBag.GetChildren("Parameter")) {
                            if(!param.hasValue<string>("Name")) {
                                log.Debug("Unable to load Parameter because Name is not defined in SavedAttachable {0}!", meta.DisplayName);
                                hadFailed = true;
                                break;
                            }

                            var paramName = param.getValue<string>("Name");
                            if(!param.hasValue<object>("Value")) {
                                log.Debug("Unable to load Parameter {1} because Value is not defined in SavedAttachable {0}!", meta.DisplayName, paramName);
                                hadFailed = true;
                                break;
                            }

                            abag.SetParameter(paramName, param.getValue<object>("Value"));
                        }

                        if (!hadFailed)
                            savedMetadata[meta] = abag;
                    }
                }
            }
        }

        /// <summary>
        /// Name, Type and GroupName are required. Candidates must match name and type, and one with
        /// the same group is preferred, else the first candidate. For example, stored Name "Chase",
        /// Type "T" and GroupName "G", with candidates in groups "H" and "G", gives the "G" one;
        /// with only "H" it gives the "H" one.
        /// </summary>
        private AttachableMetadata loadAttachableMetadata(ManagedTreeItem item) {
            if(!item.hasValue<string>("Name"))
                throw ItemLoadException.UnableToLoad("Name", "AttachableMetadata");
            if(!item.hasValue<string>("Type"))
                throw ItemLoadException.UnableToLoad("Type", "AttachableMetadata");
            if(!item.hasValue<string>("GroupName"))
                throw ItemLoadException.UnableToLoad("GroupName", "AttachableMetadata");
            string name = item.getValue<string>("Name");
            string type = item.getValue<string>("Type");
            string groupName = item.getValue<string>("GroupName");
            var list = AvailableAttachables.Where(a => Equals(a.Name, name) && Equals(a.Type, type)).ToList();
            return list.FirstOrDefault(a => Equals(a.GroupName, groupName)) ?? list.FirstOrDefault();
        }

        private AttachablePresetMetadata loadAttachablePresetMetadata(ManagedTreeItem item, AttachableMetadata source) {
            if(!item.hasValue<string>("SavedID"))
                throw ItemLoadException.UnableToLoad("SavedID", "AttachablePresetMetadata");
            string id = item.getValue<string>("SavedID");
            // The group is always "Saved" and the other fields come from source. DisplayName is
            // set only when stored, and saveAttachableMetadata stores it only when it differs from
            // Name.
            AttachablePresetMetadata meta = new AttachablePresetMetadata(source.Name, source.Type, SAVED_GROUP_TYPE, source.ImageFile, id, source.Cardinality) {
                SupportsAnimation = source.SupportsAnimation
            };
            if (item.hasValue<string>("DisplayName"))
                meta.DisplayName = item.getValue<string>("DisplayName");
            return meta;
        }

        private void saveSavedAttachables() {
            lock(savedMetadata) {
                // Writes the tree that loadSavedAttachablesFile reads: SavedAttachable children,
                // each holding the preset Meta and a Bag with the source Meta and one Parameter
                // per name.
                var metadata = new ManagedTreeItem("SavedAttachables");
                foreach (var attachable in savedMetadata) {
                    var itemAttachable = new ManagedTreeItem("SavedAttachable");
                    // attachable.Key is typed AttachablePresetMetadata, so the overload adding
                    // SavedID and DisplayName is chosen.
                    itemAttachable.AddChild(saveAttachableMetadata(attachable.Key));

                    var itemAAttachable = new ManagedTreeItem("Bag");
                    itemAAttachable.AddChild(saveAttachableMetadata(attachable.Value.Source));

                    foreach (var param in attachable.Value.Parameters) {
                        var itemParam = new ManagedTreeItem("Parameter");
                        itemParam.setValue<string>("Name", param);
                        itemParam.setValue<object>("Value", attachable.Value.GetParameter(param));
                        itemAAttachable.AddChild(itemParam);
                    }

                    itemAttachable.AddChild(itemAAttachable);

                    metadata.AddChild(itemAttachable);
                }
                // Nothing is written when no presets exist. Otherwise the main file gets the tree
                // and the "Default" file is written with an empty byte array.
                if(metadata.Children.Count > 0) {
                    ResourceManager.getInstance().saveResource(EResourceType.Data, new LumosResource(savedAttachablesFile.Name, metadata));
                    ResourceManager.getInstance().saveResource(EResourceType.Data, new LumosResource("Default" + savedAttachablesFile.Name, new byte[0]));
                }
            }
        }

        private ManagedTreeItem saveAttachableMetadata(AttachableMetadata ameta) {
            var itemMeta = new ManagedTreeItem("Meta");
            itemMeta.setValue<string>("Name", ameta.Name);
            itemMeta.setValue<string>("Type", ameta.Type);
            itemMeta.setValue<string>("GroupName", ameta.GroupName);
            return itemMeta;
        }

        private ManagedTreeItem saveAttachableMetadata(AttachablePresetMetadata ameta) {
            // The cast selects the base overload; without it the call would bind to this method
            // and recurse without end.
            var meta = saveAttachableMetadata((AttachableMetadata)ameta);

            meta.setValue<string>("SavedID", ameta.SavedID);
            // Writing DisplayName only when it differs from Name means the loader leaves it unset
            // in the common case.
            if(!ameta.DisplayName.Equals(ameta.Name)) {
                meta.setValue<string>("DisplayName", ameta.DisplayName);
            }
            return meta;
        }

        /// <summary>
        /// Resolves naming paths below "AttachableManager", with parts[pointer] as the next
        /// segment. With parts {"AvailableAttachables", "Saved"} and pointer 0, it returns the
        /// available attachables whose GroupName equals "Saved" ignoring case, and any segments
        /// after the group are ignored. "SavedGroupType" returns the constant, no remaining segment
        /// returns the manager, and anything else returns null.
        /// </summary>
        private object lookupAttachableManager(string[] parts, int pointer) {
            if(parts.Length == pointer)
                return this;

            if(parts[pointer].EqualsIgnoreCase("AvailableAttachables")) {
                if(parts.Length > pointer + 1) {
                    return AvailableAttachables.Where(c => parts[pointer + 1].EqualsIgnoreCase(c.GroupName))
                        .ToList()
                        .AsReadOnly();
                }
                return AvailableAttachables;
            }
            if(parts[pointer].EqualsIgnoreCase("SavedGroupType"))
                return SAVED_GROUP_TYPE;

            return null;
        }
    }

    /// <summary>
    /// One default value rule: the attachable and property types it applies to, the value, and the
    /// Behaviour flags and sub-property names that decide where it may be used.
    /// </summary>
    internal class AttachableDefaultValueBag {
        private readonly HashSet<string> _forSubs;

        public readonly Type PropertyType;
        public readonly Type AttachableType;
        public readonly object Value;
        public readonly EAttachableDefaultValueUsageBehaviour Behaviour;

        public AttachableDefaultValueBag(Type propType, Type attType, object value, EAttachableDefaultValueUsageBehaviour behaviour, string[] forSubs) {
            this.PropertyType = propType;
            this.AttachableType = attType;
            this.Value = value;
            this.Behaviour = behaviour;
            // The sub names are passed through NullToEmpty and NotNullOrEmpty and kept as a set,
            // so duplicate names collapse.
            this._forSubs = forSubs.NullToEmpty().NotNullOrEmpty().ToHashSet();
        }

        public bool AllowParentProperty {
            get {
                // True only when every bit of ForParent is set in Behaviour, so a combined flag
                // value containing it also passes.
                return (Behaviour & EAttachableDefaultValueUsageBehaviour.ForParent) ==
                       EAttachableDefaultValueUsageBehaviour.ForParent;
            }
        }

        public bool AllowSubProperty {
            get {
                return (Behaviour & EAttachableDefaultValueUsageBehaviour.ForSubs) ==
                       EAttachableDefaultValueUsageBehaviour.ForSubs;
            }
        }

        public bool ForSubProperty(string property) {
            // An empty name set means the entry applies to any sub-property, provided sub use is
            // allowed. For example, the set {"Value"} matches "Value" but not "Hue", while an
            // empty set matches both.
            return AllowSubProperty && (_forSubs.Count == 0 || _forSubs.Contains(property));
        }
    }
}
