/*
 * Keeps a single shared set of presets as a project resource registered with ProjectManager under
 * "Presets.xml". It creates presets by copying entry containers and reports changes as
 * PresetChangedMessage through OnPresetChanged. The interface initialize must run first: it
 * registers the "Preset" and "PresetManager" naming lookups, registers this object as a message
 * producer, and assigns the presets resource that every other member reads. Loading happens in two
 * steps: LoadItem makes an empty Preset from the stored ID, then FillItem reads the rest of the
 * tree into it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Collections.ObjectModel;
using org.symefen.lumos.Kernel.Scene;
using org.symefen.lumos.Kernel.Scene.Preset;
using org.symefen.lumos.Kernel.Run;
using org.symefen.lumos.Kernel.Messaging;
using org.symefen.lumos.Kernel.Naming;
using org.symefen.lumos.Kernel.Resource;
using org.symefen.lumos.Kernel.Messaging.Message;
using log4net;
using System.Xml.Linq;
using org.symefen.lumos.Kernel.Exceptions;
using org.symefen.lumos.Kernel.Scene.Entry;
using L = LumosLIB.Tools.LumosTools;

namespace org.symefen.lumos.Kernel.Project
{
    public sealed class PresetManager : AbstractManagerAndService, IPresetManager, IProjectResourceUser<IPreset>, Messaging.Producer.IMessageProducer
    {
        /// <summary>
        /// Created eagerly; the private constructor leaves getInstance as the only way to reach it.
        /// </summary>
        private static readonly PresetManager instance = new PresetManager();
        /// <summary>
        /// Unassigned until initialize runs, and also used as the lock object in AddPreset and
        /// RemovePreset.
        /// </summary>
        private IProjectResource<IPreset> presets;

        public event LumosMessageEvent OnPresetChanged;

        private PresetManager()
        {
        }

        public static IPresetManager getInstance()
        {
            return instance;
        }

        public string ProducerID
        {
            get
            {
                return "PresetManager";
            }
        }


        public IEnumerable<IPreset> Presets
        {
            get { return presets; }
        }

        public ReadOnlyCollection<IGUIPreset> GUIPresets
        {
            // Builds a new list on each call; the Cast throws when the list is built if any preset
            // does not implement IGUIPreset.
            get { return Presets.Cast<IGUIPreset>().ToList().AsReadOnly(); }
        }

        public IPreset GetPresetByID(String presetID)
        {
            // Resolves the ID against the project that ProjectManager currently reports.
            return GetPresetByID(presetID, ProjectManager.getInstance().CurrentProjectID);
        }

        public IPreset GetPresetByID(string presetID, LumosIOContext context)
        {
            return GetPresetByID(presetID, context.ProjectID);
        }

        private IPreset GetPresetByID(string presetID, String projectId) {
            // Searches only the given project's items and returns null when no ID matches.
            return presets.getItems(projectId).FirstOrDefault(c => c.ID.Equals(presetID));
        }

        private bool AddPreset(IPreset preset)
        {
            lock (presets)
            {
                // A preset already present is refused with false, so its handler is never
                // subscribed twice.
                if (presets.Contains(preset) == false)
                {
                    // This subscription is undone in RemovePreset, and only when the removal
                    // succeeds.
                    preset.EntryContainerChanged += PresetPropertyChanged;
                    presets.Add(preset);
                    return true;
                }
                return false;
            }
        }

        public bool RemovePreset(IPreset preset)
        {
            lock (presets)
            {
                if (presets.Remove(preset) == true)
                {
                    preset.EntryContainerChanged -= PresetPropertyChanged;
                    return true;
                }
                return false;
            }
        }

        /// <param name="message">The message this method reacts to.</param>
        private void PresetPropertyChanged(IMessage message)
        {
            // Added, removed and property changes inside a preset are all reported as one PROPERTY
            // change keyed by the container ID; whole presets being added or removed are reported
            // by the handlers set up in initialize.
            if (message is EntryContainerChangedMessage &&
                OnPresetChanged != null)
            {
                var msg = message as EntryContainerChangedMessage;
                if ((msg.Type == EntryContainerChangedMessage.EChangeType.ITEM_ADDED ||
                     msg.Type == EntryContainerChangedMessage.EChangeType.ITEM_REMOVED) ||
                    msg.Type == EntryContainerChangedMessage.EChangeType.PROPERTY_CHANGED)
                {
                    OnPresetChanged(new PresetChangedMessage(msg.ContainerID, AbstractChangedMessage.EChangeType.PROPERTY));
                }
            }
        }

        public IPreset AddPresetFromEntryContainer(IEntryContainer container, bool isCopy)
        {
            // Each new preset gets a fresh GUID string as its ID.
            var retVal = new Preset(Guid.NewGuid().ToString());

            // Keeps the preset's own change events quiet while it is filled; they are resumed once
            // name and timing are set.
            retVal.SuspendEntryChangedEvent();

            // Entries are copied with copy(), so later edits to the preset do not reach the source
            // container's entries.
            retVal.addSceneEntrys(container.SceneEntrys.Select(c => c.copy()));
            retVal.Delay = container.Delay;
            retVal.Fade = container.Fade;

            // FadeDown and DelayDown are taken over only when the source sets them explicitly;
            // otherwise the new preset keeps its own values.
            if (container.IsFadeDownSet)
                retVal.FadeDown = container.FadeDown;
            if (container.IsDelayDownSet)
                retVal.DelayDown = container.DelayDown;

            // The base name is "Copy of " plus the source name only for a copy of a named
            // container, else "New Preset"; it is passed to L.NextName together with all current
            // preset names.
            if (isCopy && !string.IsNullOrEmpty(container.Name))
                retVal.Name = L.NextName(Presets.Select(c => c.Name), "Copy of " + container.Name);
            else
                retVal.Name = L.NextName(Presets.Select(c => c.Name), "New Preset");

            retVal.ResumeEntryChangedEvent();

            // Returns null when AddPreset refuses the preset.
            if (AddPreset(retVal))
                return retVal;
            else
                return null;
        }

        void IManager.initialize()
        {
            NamingManager.getInstance().registerMapping("Preset", lookupPreset);
            NamingManager.getInstance().registerMapping("PresetManager", lookupPresetManager);
            MessageManager.getInstance().registerMessageProducer(this);

            // Passing this object as resource user makes ProjectManager call SaveItem, LoadItem
            // and FillItem for each preset.
            presets = ProjectManager.getInstance()
                .registerProjectResource<IPreset>("Presets.xml", "Presets", this, "Presets");
            // Adds and removals in projects other than the current one raise no message.
            presets.ItemAdded += (sender, args) =>
            {
                if (args.CurrentProject && OnPresetChanged != null)
                    OnPresetChanged(new PresetChangedMessage(args.Item.ID, AbstractChangedMessage.EChangeType.ADD));
            };
            presets.ItemRemoved += (sender, args) =>
            {
                if (args.CurrentProject && OnPresetChanged != null)
                    OnPresetChanged(new PresetChangedMessage(args.Item.ID, AbstractChangedMessage.EChangeType.REMOVE));
            };

            initializeManager();
        }

        void IManager.shutdown()
        {
            // The NotRegisteredException is swallowed so that shutdown still goes on to remove
            // both naming mappings.
            shutdownManager();
            try
            {
                MessageManager.getInstance().deregisterMessageProducer(this);
            }
            catch (NotRegisteredException exp)
            {
            }
            NamingManager.getInstance().deregisterMapping("Preset");
            NamingManager.getInstance().deregisterMapping("PresetManager");
        }

        ReadOnlyCollection<Type> IManager.ManagerDependencies
        {
            get
            {
                var retVal = new System.Collections.Generic.List<System.Type>();
                retVal.Add(typeof(ResourceManager));
                retVal.Add(typeof(NamingManager));
                retVal.Add(typeof(MessageManager));
                retVal.Add(typeof(DeviceManager));
                retVal.Add(typeof(ProjectManager));

                return retVal.AsReadOnly();
            }
        }

        ELoadTime ILumosProjectManager.LoadTime
        {
            get
            {
                // Presets are loaded after containers.
                return ELoadTime.AFTER_CONTAINERS;
            }
        }

        bool IManager.IsInitialized { get => base.IsInitialized; }

        bool ILumosProjectManager.Dirty
        {
            get
            {
                return false;
            }
        }

        void ILumosProjectManager.closeProject(LumosIOContext context)
        {
        }

        void ILumosProjectManager.loadProject(LumosIOContext context, ELoadTime time)
        {
        }

        void ILumosProjectManager.saveProject(LumosIOContext context)
        {
            // Collects the project references held by the value filters of PROPERTY entries;
            // L.NullToEmpty turns a missing reference list into an empty one.
            var resources =
                Presets.SelectMany(c => c.SceneEntrys.Where(e => e.Type == ESceneEntryType.PROPERTY))
                .SelectMany(e => e.PropertyValue.ValueFilter)
                .SelectMany(c => L.NullToEmpty(c.ProjectReferences))
                .ToList(); //Important ToList, else save docs are missing
            // Only registers resource references with the context; the presets themselves are
            // written through SaveItem.
            resources.ForEach(context.AddResourceReference);
        }

        private object lookupPresetManager(String[] parts, int pointer)
        {
            return getInstance();
        }

        private object lookupPreset(String[] parts, int pointer)
        {
            // With no path part left, the lookup returns all presets as IGUIPreset.
            if (parts.Length == pointer)
            {
                return GUIPresets;
            }
            // The part at pointer is taken as a preset ID in the current project; for three parts
            // and pointer 1, "parts[1]" is looked up and the preset handles the rest from pointer
            // 2.
            var retVal = GetPresetByID(parts[pointer]);
            if (retVal != null)
            {
                return retVal.lookupPreset(parts, ++pointer);
            }

            // An unknown preset ID ends the lookup with null.
            return null;
        }

        ManagedTreeItem IProjectResourceUser<IPreset>.SaveItem(IPreset item, LumosIOContext context)
        {
            var retVal = new ManagedTreeItem("Preset");
            item.saveToManagedTree(retVal, context);
            return retVal;
        }

        IPreset IProjectResourceUser<IPreset>.LoadItem(ManagedTreeItem item, LumosIOContext context)
        {
            // A stored item without an ID cannot be loaded and throws ItemLoadException.
            if(!item.hasValue<string>("ID")) {
                throw ItemLoadException.UnableToLoadIn("ID", "Preset", "PresetManager");
            }

            // Only the ID is read here; the content is filled in later by FillItem.
            var retVal = new Preset(item.getValue<string>("ID"));

            return retVal;
        }

        bool IProjectResourceUser<IPreset>.FillItem(IPreset newItem, ManagedTreeItem item, LumosIOContext context)
        {
            // Always reports success; any error from loadFromManagedTree propagates to the caller.
            newItem.loadFromManagedTree(item, context);
            return true;
        }

        void IProjectResourceUser<IPreset>.BeforeLoad()
        {
        }

        void IProjectResourceUser<IPreset>.AfterLoad()
        {
        }

        void IProjectResourceUser<IPreset>.BeforeFill()
        {
        }

        void IProjectResourceUser<IPreset>.AfterFill()
        {
        }

        void IProjectResourceUser<IPreset>.Skip()
        {
        }
    }
}
