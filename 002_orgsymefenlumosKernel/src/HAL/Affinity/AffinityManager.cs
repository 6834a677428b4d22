/*
 * Keeps one affinity class per object type and answers which of several candidate objects is
 * closest to a given input by delegating to the class registered for that type. A single shared
 * instance registers two naming lookups and the gobo affinity class when initialized as a manager,
 * and undoes this on shutdown. As a project manager it loads before containers. Each class loads
 * its own project data first, then every entry in the project's Affinity.xml goes to the class
 * whose type name matches; saving writes one entry per registered class. All access to the class
 * table locks on the dictionary itself.
 */
using LumosLIB.Tools;
using org.symefen.lumos.Kernel.Exceptions;
using org.symefen.lumos.Kernel.Naming;
using org.symefen.lumos.Kernel.Project;
using org.symefen.lumos.Kernel.Resource;
using org.symefen.lumos.Kernel.Run;
using org.symefen.lumos.Kernel.Settings;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;

namespace org.symefen.lumos.Kernel.HAL.Affinity
{
    public sealed class AffinityManager : AbstractManagerAndService, ILumosProjectManager
    {
        private static readonly AffinityManager instance = new AffinityManager();

        private static readonly LumosResourceMetadata affinityFile =
            new LumosResourceMetadata("Affinity.xml", ELumosResourceType.PROJECT);

        /// <summary>
        /// Keyed by the type a class finds affine objects for; registration throws if a second
        /// class is registered for the same type.
        /// </summary>
        private readonly Dictionary<Type, IAffinityClass> affinityClasses = new Dictionary<Type, IAffinityClass>();

        private AffinityManager()
        {
        }

        public static AffinityManager getInstance()
        {
            return instance;
        }

        public ReadOnlyCollection<IAffinityClass> AffinityClasses
        {
            get
            {
                lock (affinityClasses)
                {
                    // The values are copied under the lock, so callers can enumerate the snapshot
                    // while another thread registers a class.
                    return affinityClasses.Values.ToList().AsReadOnly();
                }
            }
        }

        public EAffineObjectType getAffineObject<T>(T input, IEnumerable<T> possibleObjects, out T output) where T : class
        {
            lock (affinityClasses)
            {
                // With no class for T the result is NONE and output null. If the class finds a
                // match the result is AFFINE. Otherwise, when the user setting
                // AFFINITY.USE_INPUT_ON_NOTHING_FOUND (default true) is on, output is the input
                // itself and the result is INPUT, else NONE with output null.
                output = null;
                if (!affinityClasses.ContainsKey(typeof (T)))
                    return EAffineObjectType.NONE;

                output = affinityClasses[typeof (T)].getAffineObject(input, possibleObjects);
                if (output != null)
                    return EAffineObjectType.AFFINE;

                if (!SettingsManager.getInstance()
                        .getUnregisteredSetting(ESettingsType.USER, "AFFINITY.USE_INPUT_ON_NOTHING_FOUND", true))
                    return EAffineObjectType.NONE;

                output = input;
                return EAffineObjectType.INPUT;
            }
        }

        public void registerAffinitiyClass(IAffinityClass clazz)
        {
            lock (affinityClasses)
            {
                var affinityClazz = clazz.AffinityType;

                if (!affinityClasses.ContainsKey(affinityClazz))
                {
                    affinityClasses[affinityClazz] = clazz;
                    // The class is initialized inside the lock, right after it is stored; for the
                    // gobo class this can start its background correlation.
                    clazz.initialize();
                }
                else
                {
                    throw new AlreadyRegisteredException("An AffinityClass with that Type is already registered!");
                }
            }
        }

        protected override bool IsInitializedHook
        {
            // The manager counts as initialized only once every registered class reports itself
            // initialized; with no classes this is true.
            get { return AffinityClasses.All(c => c.IsInitialized); }
        }

        void IManager.initialize()
        {
            NamingManager.getInstance().registerMapping("AffinityManager", new LumosNamingLookup(lookupAffinityManager));
            NamingManager.getInstance().registerMapping("Affinity", new LumosNamingLookup(lookupAffinity));
            registerAffinitiyClass(new GoboAffinityClass());
            // The gobo class is registered before initializeManager runs, so it is already in the
            // table when the manager checks its initialized state.
            initializeManager();
        }

        void IManager.shutdown()
        {
            // The manager is shut down before its classes, and the classes are walked from a
            // snapshot taken through AffinityClasses.
            shutdownManager();
            foreach (var affinityClass in AffinityClasses)
                affinityClass.shutdown();
            NamingManager.getInstance().deregisterMapping("AffinityManager");
            NamingManager.getInstance().deregisterMapping("Affinity");
        }

        bool IManager.IsInitialized
        {
            get { return base.IsInitialized; }
        }

        ReadOnlyCollection<Type> IManager.ManagerDependencies
        {
            get
            {
                var result = new List<Type>
                {
                    typeof(NamingManager),
                    typeof(ResourceManager),
                    typeof(SettingsManager),
                    typeof(DeviceManager)
                };
                return result.AsReadOnly();
            }
        }

        private object lookupAffinityManager(string[] parts, int pointer)
        {
            return this;
        }

        private object lookupAffinity(string[] parts, int pointer)
        {
            // parts is the split lookup path and pointer indexes the segment after Affinity; a
            // path with nothing left yields null.
            if (parts.Length <= pointer)
                return null;

            if (parts[pointer].EqualsIgnoreCase("AffinityClass"))
            {
                lock (affinityClasses)
                {
                    // A path ending at AffinityClass returns the registered type names. Otherwise
                    // the next segment must equal a type name exactly, case included, and that
                    // class resolves the rest starting at pointer + 2.
                    if (parts.Length == pointer + 1)
                        return affinityClasses.Keys.Select(c => c.Name).ToList();

                    foreach (var pair in affinityClasses)
                    {
                        if (pair.Key.Name.Equals(parts[pointer + 1]))
                            return pair.Value.lookupAffinityClass(parts, pointer + 2);
                    }
                }
            }

            return null;
        }

        #region LumosProject Handling

        ELoadTime ILumosProjectManager.LoadTime => ELoadTime.BEFORE_CONTAINERS;

        public bool Dirty { get; private set; }

        void ILumosProjectManager.loadProject(LumosIOContext context, ELoadTime time)
        {
            context.ActualMessage = "Loading HAL Affinitys";
            lock (affinityClasses)
            {
                // Each class loads its own project data before stored entries are applied, even
                // when Affinity.xml does not exist.
                affinityClasses.Values.ForEach(c => c.loadProject(context, time));

                if (!ResourceManager.getInstance().existsResource(EResourceType.PROJECT, affinityFile))
                    return;
                var affinity = ResourceManager.getInstance()
                    .loadResource(EResourceAccess.USER, EResourceType.PROJECT, affinityFile);

                foreach (var item in affinity.ManagedData.GetChildren("AffinityClass"))
                {
                    // Entries without a Type value, and entries whose type name matches no
                    // registered class, are skipped without notice.
                    if (!item.hasValue<string>("Type"))
                        continue;
                    var type = item.getValue<string>("Type");
                    var affine =
                        affinityClasses.Where(c => Equals(c.Key.Name, type)).Select(c => c.Value).FirstOrDefault();
                    affine?.loadFromManagedTree(item, context);
                }
            }
            // Dirty is cleared only when the context asks for it.
            if (context.ResetDirty) Dirty = false;
        }

        void ILumosProjectManager.closeProject(LumosIOContext context)
        {
        }

        void ILumosProjectManager.saveProject(LumosIOContext context)
        {
            lock (affinityClasses)
            {
                // The file is rebuilt from the registered classes on every save, so entries for
                // types that are no longer registered are not written again.
                var affinity = new LumosResource(affinityFile.Name, new ManagedTreeItem("AffinityData"));
                foreach (var pair in affinityClasses)
                {
                    var item = new ManagedTreeItem("AffinityClass");
                    item.setValue("Type", pair.Key.Name);
                    pair.Value.saveToManagedTree(item, context);
                    affinity.ManagedData.AddChild(item);
                }

                ResourceManager.getInstance().saveResource(EResourceType.PROJECT, affinity);
            }
            if (context.ResetDirty) Dirty = false;
        }

        #endregion

        #region Nested type: EAffineObjectType

        /// <summary>
        /// Result of getAffineObject: NONE means output is null, AFFINE means the class found a
        /// match, INPUT means the input was returned as is.
        /// </summary>
        public enum EAffineObjectType
        {
            NONE,
            AFFINE,
            INPUT
        }

        #endregion
    }
}
