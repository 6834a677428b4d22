/*
 * Finds and resolves everything that still refers to a device group: other groups that contain it,
 * and the cues, cuelists and presets whose scene entries use it. GetDependendObjects scans the
 * device, scene list and preset managers for one requested type. GetDependencyMetadata turns those
 * results into a tree of dependencies, each with the solutions it can offer.
 * ProcessDependencySolution later looks each dependency up again by its FQN and applies the
 * solution that was picked. An entry matches when its group is non-temporary and equal to the key,
 * or is temporary and contains the key.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using org.symefen.lumos.Kernel.Devices;
using org.symefen.lumos.Kernel.Project;
using org.symefen.lumos.Kernel.Scene;
using org.symefen.lumos.Kernel.SceneList;
using org.symefen.lumos.Kernel.Scene.Preset;
using org.symefen.lumos.Kernel.Scene.Entry;
using org.symefen.lumos.Kernel.Naming;
using LumosLIB.Tools.I18n;

namespace org.symefen.lumos.Kernel.Misc
{
    sealed class DeviceGroupDependencyEngine : AbstractDependencyEngine
    {
        /// <summary>
        /// ProcessDependencySolution compares obj.Solution.ID against these IDs, so the value
        /// offered in GetDependencyMetadata must match the value tested there.
        /// </summary>
        public readonly static string DELETE_GFG_SOLUTION_ID = "DeleteGroupFromGroup";
        public readonly static string DELETE_REFERENCES_ID = "DeleteReferences";
        public readonly static string DELETE_REFERENCES_AES_ID = "DeleteReferencesAndEmptyScene";
        /// <summary>
        /// Only IDeviceGroup keys are handled; the methods below do nothing for any other key.
        /// </summary>
        public override IEnumerable<Type> DependendTypes
        {
            get
            {
                yield return typeof(IDeviceGroup);
            }
        }

        /// <summary>
        /// This is an iterator, so no manager is scanned until the caller enumerates the result.
        /// Only the branch whose type equals T yields anything, so an unsupported T or a key that
        /// is not a group gives an empty sequence.
        /// </summary>
        public override IEnumerable<T> GetDependendObjects<T, K>(K key)
        {
            var dg = key as IDeviceGroup;
            if (dg != null)
            {
                if (typeof(T) == typeof(IDeviceGroup))
                    foreach (var groups in DeviceManager.getInstance().DeviceGroups.Where(c => c.containsDeviceGroup(dg, false)))
                        yield return (T)(object)groups;

                // This covers scenes in every scene list. A scene is yielded once even when
                // several of its entries match.
                if (typeof(T) == typeof(IScene))
                    foreach (var scene in SceneListManager.getInstance().SceneLists.SelectMany(c => c.Scenes).Where(c => c.SceneEntrys.Any(e => !e.DeviceGroup.Temporary && e.DeviceGroup.Equals(dg) || e.DeviceGroup.Temporary && e.DeviceGroup.containsDeviceGroup(dg, false))))
                        yield return (T)(object)scene;
                
                // A cuelist is yielded once if any entry in any of its scenes matches, with the
                // same rule used for scenes.
                if (typeof(T) == typeof(ISceneList))
                    foreach (var scenelist in SceneListManager.getInstance().SceneLists.Where(c => c.Scenes.SelectMany(s => s.SceneEntrys).Any(e => !e.DeviceGroup.Temporary && e.DeviceGroup.Equals(dg) || e.DeviceGroup.Temporary && e.DeviceGroup.containsDeviceGroup(dg, false))))
                        yield return (T)(object)scenelist;

                // This uses the same match rule as for scenes, with the two conditions written in
                // the opposite order.
                if (typeof(T) == typeof(IPreset))
                    foreach (var preset in PresetManager.getInstance().Presets.Where(c => c.SceneEntrys.Any(e => e.DeviceGroup.Temporary && e.DeviceGroup.containsDeviceGroup(dg, false) || !e.DeviceGroup.Temporary && e.DeviceGroup.Equals(dg))))
                        yield return (T)(object)preset;
                
            }
        }

        public override DependencyMetadata GetDependencyMetadata(object key)
        {
            var dg = key as IDeviceGroup;
            if (dg != null)
            {
                // This is the root node for the group being checked. Dependent groups and presets
                // attach to it directly, while cues attach through per-cuelist children.
                var dgdm = new DependencyMetadata(dg.ID, DummyT._("Device Group"), dg.Name, dg.FQN);

                //Add Device Group Dependencies
                foreach (var group in this.GetDependendObjects<IDeviceGroup, IDeviceGroup>(dg))
                {
                    // Temporary groups are not offered as group dependencies here.
                    if (group.Temporary)
                        continue;
                    var dependencyObj = new DependencyObject(group.ID, DummyT._("Device Group"), group.Name, EngineID, group.FQN);
                    dependencyObj.AddPossibleSolution(new DependencySolution(DELETE_GFG_SOLUTION_ID, DummyT._("Delete Group from Group"), DummyT._("Removes the Group from the Group.")));
                    dgdm.AddDependency(dependencyObj);
                }

                //Add Scene Dependencies
                var scenes = this.GetDependendObjects<IScene, IDeviceGroup>(dg);
                // Children are keyed by cuelist ID so that cues from one list share one node. For
                // example, two matching cues in the same list give one child holding two
                // dependencies.
                Dictionary<string, DependencyMetadata> scenelists = new Dictionary<string, DependencyMetadata>();
                foreach (var scene in scenes)
                {
                    // Matching scenes whose container is not an ISceneList are not reported.
                    if (scene.SceneContainer is ISceneList)
                    {
                        var sceneList = (ISceneList)scene.SceneContainer;
                        if (!scenelists.ContainsKey(sceneList.ID))
                            scenelists[sceneList.ID] = new DependencyMetadata(sceneList.ID, DummyT._("Cuelist"), sceneList.Name, sceneList.FQN);
                        var dependencyObj = new DependencyObject(scene.ID, DummyT._("Cue"), scene.Name, EngineID, scene.FQN);
                        dependencyObj.AddPossibleSolution(new DependencySolution(DELETE_REFERENCES_ID, DummyT._("Delete References"), DummyT._("Delete References to the Group. Rest of Cue will stay untouched.")));
                        dependencyObj.AddPossibleSolution(new DependencySolution(DELETE_REFERENCES_AES_ID, DummyT._("Delete References and empty Cue"), DummyT._("Delete References to the Group. If Cue is empty it will be deleted.")));
                        scenelists[sceneList.ID].AddDependency(dependencyObj);
                    }
                }
                // Cuelist nodes are attached only after every scene has been sorted into its list.
                foreach(var sceneobj in scenelists.Values)
                    dgdm.AddChild(sceneobj);

                //Add Preset Dependencies
                var presets = this.GetDependendObjects<IPreset, IDeviceGroup>(dg);
                foreach (var preset in presets)
                {
                    // Presets offer only plain reference deletion, and ProcessDependencySolution
                    // handles no other ID for them.
                    var dependencyObj = new DependencyObject(preset.ID, DummyT._("Preset"), preset.Name, EngineID, preset.FQN);
                    dependencyObj.AddPossibleSolution(new DependencySolution(DELETE_REFERENCES_ID, DummyT._("Delete References"), DummyT._("Delete References to the Group. Rest of Preset will stay untouched.")));
                    dgdm.AddDependency(dependencyObj);
                }

                return dgdm;
            }
            else
                return null;
        }

        public override void ProcessDependencySolution(DependencyObject obj, object key)
        {
            var dg = key as IDeviceGroup;
            if (dg != null)
            {
                // The dependency is resolved again by the FQN stored when the metadata was built.
                // A result of none of the three handled types leaves everything unchanged.
                var depObj = NamingManager.getInstance().lookup(obj.FQN);
                if (depObj is IDeviceGroup)
                {
                    var dgasgroup = (IDeviceGroup)depObj;
                    // For groups, only the group-from-group solution has an effect. Any other ID
                    // is ignored.
                    if (obj.Solution.ID == DELETE_GFG_SOLUTION_ID)
                        dgasgroup.removeGroup(dg);
                }
                if(depObj is IScene)
                {
                    var scene = (IScene)depObj;
                    if(obj.Solution.ID == DELETE_REFERENCES_ID || obj.Solution.ID == DELETE_REFERENCES_AES_ID)
                    {
                        var toDelete = new List<ISceneEntry>();
                        // The loop walks a ToList copy and only collects entries, deleting them in
                        // one call afterwards. A temporary group loses dg but keeps its entry
                        // while devices remain. For example, a temporary group holding dg plus one
                        // other device keeps that device and the entry.
                        foreach (var entry in scene.SceneEntrys.ToList())
                        {
                            if (entry.DeviceGroup.Temporary && entry.DeviceGroup.containsDeviceGroup(dg, false))
                            {
                                entry.DeviceGroup.removeGroup(dg);
                                if(entry.DeviceGroup.Devices.Count == 0)
                                    toDelete.Add(entry);
                            }
                            else if(!entry.DeviceGroup.Temporary && entry.DeviceGroup.Equals(dg))
                            {
                                toDelete.Add(entry);
                            }
                        }
                        scene.deleteSceneEntrys(toDelete);
                        // A scene left with no entries is removed from its cuelist only under the
                        // "empty Cue" solution. Otherwise, including plain reference deletion, it
                        // stays and gets a comment.
                        if(scene.SceneEntrys.Count == 0)
                        {
                            if(obj.Solution.ID == DELETE_REFERENCES_AES_ID && scene.SceneContainer is ISceneList)
                            {
                                var container = (ISceneList)scene.SceneContainer;
                                container.removeScene(scene);
                            }
                            else
                                SceneTools.AttachComment(scene, "Empty because of deleted Device!");
                        }
                    }
                }
                if (depObj is IPreset)
                {
                    var preset = (IPreset)depObj;
                    // Unlike scenes, a preset left without entries is neither removed nor
                    // commented.
                    if (obj.Solution.ID == DELETE_REFERENCES_ID)
                    {
                        var toDelete = new List<ISceneEntry>();
                        foreach(var entry in preset.SceneEntrys.ToList())
                        {
                            if (entry.DeviceGroup.Temporary && entry.DeviceGroup.containsDeviceGroup(dg, false))
                            {
                                entry.DeviceGroup.removeGroup(dg);
                                if (entry.DeviceGroup.Devices.Count == 0)
                                    toDelete.Add(entry);
                            }
                            else if (!entry.DeviceGroup.Temporary && entry.DeviceGroup.Equals(dg))
                            {
                                toDelete.Add(entry);
                            }
                        }
                        preset.deleteSceneEntrys(toDelete);
                    }
                }
            }
        }
    }
}
