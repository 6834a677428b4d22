/*
 * Keeps a process-wide registry of dependency engines keyed by their EngineID, and uses it to
 * answer which objects still refer to something that is about to be removed. Queries go only to
 * engines whose DependendTypes match the key's type, and their DependencyMetadata trees are merged
 * into one. Solutions the user picks come back as DependencyObjects, and each is handed to the
 * engine named by its EngineID. Initialization registers a "Dependency" naming mapping and three
 * engines. The device engine finds groups, cues, cue lists and presets that use a device, and
 * carries out a chosen solution by taking the device out of them.
 */
using LumosLIB.Tools;
using LumosLIB.Tools.I18n;
using org.symefen.lumos.Kernel.Exceptions;
using org.symefen.lumos.Kernel.Naming;
using org.symefen.lumos.Kernel.Project;
using org.symefen.lumos.Kernel.Run;
using org.symefen.lumos.Kernel.Scene;
using org.symefen.lumos.Kernel.SceneList;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using LumosLIB.Kernel.Log;
using log4net;

namespace org.symefen.lumos.Kernel.Misc
{
    /// <summary>
    /// Manager where dependencies are resolved. A dependency arises when an object that is still
    /// referenced elsewhere, e.g. a device used in a group, cue or preset, is removed.
    /// </summary>
    public sealed class DependencyManager : AbstractManagerAndService, ILumosManager, IManager
    {
        /// <summary>
        /// Engines keyed by EngineID. Every access in this class locks on this dictionary, so
        /// registration and queries can come from different threads.
        /// </summary>
        private readonly Dictionary<String, IDependencyEngine> engines = new Dictionary<String, IDependencyEngine>();
        /// <summary>
        /// Eagerly created singleton; the private constructor leaves getInstance as the only way to
        /// reach it.
        /// </summary>
        private static readonly DependencyManager instance = new DependencyManager();

        private DependencyManager() { }

        public static DependencyManager getInstance()
        {
            return instance;
        }

        private IDependencyEngine getEngine(String key)
        {
            // An unknown key gives null instead of throwing, and ProcessDependencySolutions relies
            // on that to skip objects whose engine is not registered.
            lock (engines)
                if (engines.ContainsKey(key))
                    return engines[key];
                else
                    return null;
        }

        public void registerDependencyEngine(IDependencyEngine engine)
        {
            // A second engine with the same EngineID is rejected with AlreadyRegisteredException
            // rather than replacing the first.
            lock (engines)
                if (engines.ContainsKey(engine.EngineID))
                    throw new AlreadyRegisteredException("An DependencyEngine with this ID is already registered: " + engine.EngineID);
                else
                    engines.Add(engine.EngineID, engine);
        }

        public IEnumerable<T> GetDependendObjects<T, K>(K key)
        {
            lock (engines)
                return (engines.Values.Where(e => e.DependendTypes.Any(c => ReflectionTools.inherritsType(typeof(K), c))).SelectMany(e => e.GetDependendObjects<T, K>(key))).ToList();

        }

        public DependencyMetadata GetDependencies(Object key)
        {
            lock (engines)
            {
                DependencyMetadata metadata = null;
                // Engines are matched on the runtime type of key, so key must not be null. If no
                // engine matches, the method returns null.
                foreach (var engine in engines.Values.Where(e => e.DependendTypes.Any(c => ReflectionTools.inherritsType(key.GetType(), c))))
                    if (metadata == null)
                        metadata = engine.GetDependencyMetadata(key);
                    else
                    {
                        var meta = engine.GetDependencyMetadata(key);
                        if (meta.ID.Equals(metadata.ID))
                        {
                            foreach (DependencyObject dependency in meta.Dependencys)
                                metadata.AddDependency(dependency);

                            foreach (DependencyMetadata child in meta.Children)
                                metadata.AddChild(child);
                        }
                        else
                            log.Warn("Different IDs in Dependencies: {0}", key);
                    }

                return metadata;
            }
        }

        public void ProcessDependencySolutions(String sourceFQN, params DependencyObject[] objects)
        {
            // The source is resolved from its FQN. If it cannot be found, no object is processed
            // and nothing is reported.
            var source = NamingManager.getInstance().lookup(sourceFQN);

            if (source != null)
            {
                foreach (var targetObj in objects)
                {
                    // Each object carries its own EngineID, so one call can dispatch solutions to
                    // several engines; each engine reads the chosen solution from the object
                    // itself.
                    var engine = getEngine(targetObj.EngineID);

                    if (engine != null)
                        engine.ProcessDependencySolution(targetObj, source);
                }
            }
        }
        #region IManager

        void IManager.initialize()
        {
            // Maps naming lookups under "Dependency" to lookupDependencies, which exposes
            // dependency metadata through the naming system.
            NamingManager.getInstance().registerMapping("Dependency", lookupDependencies);
            registerDependencyEngine(new DeviceDependencyEngine());
            registerDependencyEngine(new PresetDependencyEngine());
            registerDependencyEngine(new DeviceGroupDependencyEngine());

            // Called only after the mapping and all engines are in place.
            initializeManager();
        }

        void IManager.shutdown()
        {
            shutdownManager();
            // Runs in the reverse order of initialize: the manager is shut down first, then the
            // mapping is removed.
            NamingManager.getInstance().deregisterMapping("Dependency");
        }

        /// <summary>
        /// NamingManager must be initialized first, because initialize registers a mapping with it.
        /// </summary>
        ReadOnlyCollection<Type> IManager.ManagerDependencies => new List<Type> { typeof(NamingManager) }.AsReadOnly();

        /// <summary>
        /// Joins parts[pointer..] with "/" and looks up that FQN. For example, parts
        /// {"Dependency","Devices","D1"} with pointer 1 gives "Devices/D1". An unknown FQN returns
        /// null; a found object returns GetDependencies for it.
        /// </summary>
        private Object lookupDependencies(String[] parts, int pointer)
        {
            List<String> restparts = new List<string>();
            for (int i = pointer; i < parts.Length; i++)
                restparts.Add(parts[i]);

            var restFQN = restparts.Implode("/");

            var lookup = NamingManager.getInstance().lookup(restFQN);

            if (lookup != null)
                return GetDependencies(lookup);
            else
                return null;
        }
        #endregion
    }

    /// <summary>
    /// Engine for devices. It finds objects that reference a device, describes them as
    /// DependencyMetadata, and applies the solution chosen for each.
    /// </summary>
    internal sealed class DeviceDependencyEngine : AbstractDependencyEngine
    {
        /// <summary>
        /// Solution IDs. ProcessDependencySolution compares these strings against
        /// DependencyObject.Solution.ID to decide what to do.
        /// </summary>
        public static readonly String DELETE_DFG_SOLUTION_ID = "DeleteDeviceFromGroup";
        public static readonly String DELETE_REFERENCES_ID = "DeleteReferences";
        public static readonly String DELETE_REFERENCES_AES_ID = "DeleteReferenceAndEmptyScene";

        public override IEnumerable<Type> DependendTypes
        {
            get
            {
                // Only IDevice keys, or their subtypes, are routed to this engine.
                yield return typeof(Devices.IDevice);
            }
        }

        /// <summary>
        /// T picks the kind of dependent object to return; any other T, or a key that is not an
        /// IDevice, yields nothing. Groups match if they contain the device at all. Cues, cue lists
        /// and presets match only through scene entries whose DeviceGroup is Temporary and contains
        /// the device.
        /// </summary>
        public override IEnumerable<T> GetDependendObjects<T, K>(K key)
        {
            if (key is Devices.IDevice)
            {
                var device = (Devices.IDevice)(object)key;

                if (typeof(T) == typeof(Devices.IDeviceGroup))
                {
                    foreach (Devices.IDeviceGroup group in DeviceManager.getInstance().DeviceGroups.Where(c => c.containsDevice(device, false)))
                        yield return (T)(object)group;
                }

                if (typeof(T) == typeof(IScene))
                {
                    foreach (IScene scene in SceneListManager.getInstance().SceneLists.SelectMany(c => c.Scenes).Where(c => c.SceneEntrys.Any(e => e.DeviceGroup.Temporary && e.DeviceGroup.containsDevice(device, false))))
                        yield return (T)(object)scene;
                }

                if (typeof(T) == typeof(ISceneList))
                {
                    foreach (ISceneList scenelist in SceneListManager.getInstance().SceneLists.Where(c => c.Scenes.SelectMany(s => s.SceneEntrys).Any(e => e.DeviceGroup.Temporary && e.DeviceGroup.containsDevice(device, false))))
                        yield return (T)(object)scenelist;
                }

                if (typeof(T) == typeof(Scene.Preset.IPreset))
                {
                    foreach (Scene.Preset.IPreset preset in PresetManager.getInstance().Presets.Where(c => c.SceneEntrys.Any(e => e.DeviceGroup.Temporary && e.DeviceGroup.containsDevice(device, false))))
                        yield return (T)(object)preset;
                }
            }

        }

        public override DependencyMetadata GetDependencyMetadata(Object key)
        {
            if (key is Devices.IDevice)
            {
                var device = (Devices.IDevice)key;

                DependencyMetadata result = new DependencyMetadata(device.ID, DummyT._("Device"), device.Name, device.FQN);

                var groups = GetDependendObjects<Devices.IDeviceGroup, Devices.IDevice>(device);

                foreach (var group in groups)
                {
                    // Temporary groups belong to scene entries, so they are reported through the
                    // cues and presets below instead of as standalone groups.
                    if (group.Temporary)
                        continue;

                    var dependencyObj = new DependencyObject(group.ID, DummyT._("Device Group"), group.Name, this.EngineID, group.FQN);

                    dependencyObj.AddPossibleSolution(new DependencySolution(DELETE_DFG_SOLUTION_ID, DummyT._("Delete Device from Group"), DummyT._("Removes the Device from the Group.")));

                    result.AddDependency(dependencyObj);
                }

                var scenes = GetDependendObjects<Scene.IScene, Devices.IDevice>(device);

                Dictionary<String, DependencyMetadata> scenelistMetas = new Dictionary<string, DependencyMetadata>();



                // Cues are grouped under one child metadata per cue list. For example, a device
                // used in cues 1 and 3 of list A and cue 2 of list B gives two children: A with
                // two dependencies, B with one. Scenes whose container is not an ISceneList are
                // not reported.
                foreach (var scene in scenes)
                {
                    if (scene.SceneContainer is ISceneList)
                    {
                        var scenelist = (ISceneList)scene.SceneContainer;

                        if (!scenelistMetas.ContainsKey(scenelist.ID))
                            scenelistMetas[scenelist.ID] = new DependencyMetadata(scenelist.ID, DummyT._("Cuelist"), scenelist.Name, scenelist.FQN);

                        var dependencyObj = new DependencyObject(scene.ID, DummyT._("Cue"), scene.Name, this.EngineID, scene.FQN);
                        dependencyObj.AddPossibleSolution(new DependencySolution(DELETE_REFERENCES_ID, DummyT._("Delete References"), DummyT._("Delete References to the Device. Rest of Cue will stay untouched.")));
                        dependencyObj.AddPossibleSolution(new DependencySolution(DELETE_REFERENCES_AES_ID, DummyT._("Delete References and empty Cue"), DummyT._("Delete References to the Device. If Cue is empty it will be deleted.")));

                        scenelistMetas[scenelist.ID].AddDependency(dependencyObj);
                    }
                }

                foreach (var scenelistMeta in scenelistMetas.Values)
                    result.AddChild(scenelistMeta);



                // Presets are added directly under the device and offer only the plain reference
                // deletion.
                var presets = GetDependendObjects<Scene.Preset.IPreset, Devices.IDevice>(device);

                foreach (var preset in presets)
                {
                    var dependencyObj = new DependencyObject(preset.ID, DummyT._("Preset"), preset.Name, this.EngineID, preset.FQN);
                    dependencyObj.AddPossibleSolution(new DependencySolution(DELETE_REFERENCES_ID, DummyT._("Delete References"), DummyT._("Delete References to the Device. Rest of Preset will stay untouched.")));

                    result.AddDependency(dependencyObj);
                }

                return result;
            }
            return null;
        }

        public override void ProcessDependencySolution(DependencyObject obj, Object key)
        {
            if (key is Devices.IDevice)
            {
                var device = (Devices.IDevice)key;
                // The subject is found again by FQN, and the branches below are chosen by its
                // runtime type. A solution ID that a branch does not handle leaves the subject
                // unchanged.
                var subject = NamingManager.getInstance().lookup(obj.FQN);

                if (subject is Devices.IDeviceGroup)
                {
                    var group = (Devices.IDeviceGroup)subject;

                    if (obj.Solution.ID == DELETE_DFG_SOLUTION_ID)
                        group.removeDevice(device);

                }

                if (subject is Scene.IScene)
                {
                    var scene = (Scene.IScene)subject;

                    if (obj.Solution.ID == DELETE_REFERENCES_ID || obj.Solution.ID == DELETE_REFERENCES_AES_ID)
                    {
                        List<Scene.Entry.ISceneEntry> toDelete = new List<Scene.Entry.ISceneEntry>();
                        // The entry list is copied first, so the enumeration works on a fixed set.
                        // Entries whose temporary group becomes empty are collected and deleted
                        // after the loop rather than during it.
                        foreach (var entry in scene.SceneEntrys.ToList().Where(c => c.DeviceGroup.Temporary && c.DeviceGroup.containsDevice(device, false)))
                        {
                            entry.DeviceGroup.removeDevice(device);

                            if (entry.DeviceGroup.Devices.Count == 0)
                                toDelete.Add(entry);
                        }
                       
                        scene.deleteSceneEntrys(toDelete);

                        // A cue left with no entries is removed from its cue list only under
                        // DELETE_REFERENCES_AES_ID. Under DELETE_REFERENCES_ID, or when the
                        // container is not a cue list, the empty cue stays and gets an explanatory
                        // comment.
                        if (scene.SceneEntrys.Count == 0)
                        {
                            if (obj.Solution.ID == DELETE_REFERENCES_AES_ID && scene.SceneContainer is ISceneList)
                            {
                                ISceneList container = (ISceneList)scene.SceneContainer;
                                container.removeScene(scene);
                            }
                            else
                                Scene.SceneTools.AttachComment(scene, "Empty because of deleted Device!");
                        }
                    }
                }

                if (subject is Scene.Preset.IPreset)
                {
                    var preset = (Scene.Preset.IPreset)subject;

                    // Presets act only on DELETE_REFERENCES_ID. Entries that become empty are
                    // deleted, but the preset itself is kept even if it ends up with no entries.
                    if (obj.Solution.ID == DELETE_REFERENCES_ID)
                    {
                        List<Scene.Entry.ISceneEntry> toDelete = new List<Scene.Entry.ISceneEntry>();
                        foreach (var entry in preset.SceneEntrys.ToList().Where(c => c.DeviceGroup.Temporary && c.DeviceGroup.containsDevice(device, false)))
                        {
                            entry.DeviceGroup.removeDevice(device);

                            if (entry.DeviceGroup.Devices.Count == 0)
                                toDelete.Add(entry);
                        }
                            preset.deleteSceneEntrys(toDelete);
                    }
                }
            }
        }
    }
}
