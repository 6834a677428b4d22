/*
 * Finds everything that refers to a given preset, and offers and applies ways to resolve those
 * references. GetDependendObjects searches all cue lists, their scenes and entries, and the
 * entries of other presets, comparing by object equality with the preset. GetDependencyMetadata
 * turns these hits into a tree of metadata nodes (preset, cue list, cue, entry or preset,
 * referring preset, entry) and attaches the allowed solution IDs to each dependency.
 * ProcessDependencySolution later looks up the chosen object by its FQN and carries out the
 * solution named by its ID. Keys that are not presets are ignored throughout.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using org.symefen.lumos.Kernel.Naming;
using org.symefen.lumos.Kernel.Project;
using org.symefen.lumos.Kernel.Scene;
using org.symefen.lumos.Kernel.Scene.Entry;
using org.symefen.lumos.Kernel.Scene.Preset;
using org.symefen.lumos.Kernel.SceneList;
using LumosLIB.Tools;
using LumosLIB.Tools.I18n;

namespace org.symefen.lumos.Kernel.Misc {
    internal sealed class PresetDependencyEngine : AbstractDependencyEngine {

        /// <summary>
        /// These are solution IDs; ProcessDependencySolution compares obj.Solution.ID against them
        /// by string value.
        /// </summary>
        public static readonly string DELETE_REFERENCES_ID = "DeleteReferences";
        public static readonly string DELETE_REFERENCES_AES_ID = "DeleteReferenceAndEmptyScene";
        public static readonly string UPDATE_REFERENCES_IF_POSSIBLE_ID = "UpdateReference";
        public static readonly string DELETE_ID = "Delete";
        public static readonly string MERGE_ID = "Merge";

        /// <summary>
        /// This engine handles only presets.
        /// </summary>
        public override IEnumerable<Type> DependendTypes {
            get {
                yield return typeof(IPreset);
            }
        }
        
        /// <summary>
        /// Lazy, so each enumeration searches the current cue lists and presets again. A non-preset
        /// key, or any T other than IScene, ISceneList or ISceneEntry, yields nothing.
        /// </summary>
        public override IEnumerable<T> GetDependendObjects<T, K>(K key) {
            if (key is IPreset) {
                IPreset p = (IPreset)(object)key;
                // Returns only scenes that are preset scenes pointing at p; scenes that merely
                // contain a preset entry are not included here.
                if (typeof(T) == typeof(IScene)) {
                    //find all Scenes that are PresetScene and associated

                    foreach (IScene s in SceneListManager.getInstance().SceneLists.SelectMany(c => c.Scenes).OfType<IPresetScene>().Where(c => object.Equals(c.Preset, p))) {
                        yield return (T)s;
                    }
                }
                if (typeof(T) == typeof(ISceneList)) {
                    // A cue list matches if it holds a preset scene for p or if any of its scenes
                    // holds an entry referencing p; each list is yielded at most once.
                    foreach (ISceneList l in SceneListManager.getInstance().SceneLists.Where(c => c.Scenes.OfType<IPresetScene>().Any(s => object.Equals(s.Preset, p)) || c.Scenes.SelectMany(d => d.SceneEntrys).OfType<IPresetEntry>().Any(e => object.Equals(e.Preset, p)))) {
                        yield return (T)l;
                    }
                }
                if (typeof(T) == typeof(ISceneEntry)) {
                    foreach (ISceneEntry e in SceneListManager.getInstance().SceneLists.SelectMany(c => c.Scenes).SelectMany(c => c.SceneEntrys).OfType<IPresetEntry>().Where(c => object.Equals(c.Preset, p))) {
                        yield return (T)e;
                    }

                    // Entries inside other presets that reference p are yielded after those found
                    // in cue lists.
                    foreach (ISceneEntry pe in PresetManager.getInstance().Presets.SelectMany(c => c.SceneEntrys).OfType<IPresetEntry>().Where(c => object.Equals(c.Preset, p))) {
                        yield return (T)pe;
                    }
                }
            }
        }
        
        /// <summary>
        /// Returns null for non-preset keys.
        /// </summary>
        public override DependencyMetadata GetDependencyMetadata(object key) {
            if (key is IPreset) {
                IPreset p = (IPreset)key;
                DependencyMetadata md = new DependencyMetadata(p.ID, "Preset".@_(), p.Name, p.FQN);
                
                IEnumerable<IScene> scenes = GetDependendObjects<IScene, IPreset>(p);
                Dictionary<string, DependencyMetadata> sceneListMetaDatas = new Dictionary<string, DependencyMetadata>();
                // Preset scenes whose container is not a cue list are skipped.
                foreach (IScene s in scenes) {
                    if (s.SceneContainer is ISceneList) {
                        
                        ISceneList sl = (ISceneList)s.SceneContainer;
                        // One node per cue-list ID. The entry loop below shares this dictionary,
                        // so cues and entries from the same list end up under one node.
                        if (!sceneListMetaDatas.ContainsKey(sl.ID))
                            sceneListMetaDatas[sl.ID] = new DependencyMetadata(sl.ID, "Cuelist".@_(), sl.Name, sl.FQN);
                        DependencyObject obj = new DependencyObject(s.ID, "Cue".@_(), s.Name, EngineID, s.FQN);
                        // Tests the concrete PresetScene class: other scenes also get the two
                        // reference-deleting options, and every cue gets Delete and Merge.
                        if (!(s is PresetScene)) {
                            //if scene is just a normal Scene we can add an "update reference" solution -> this means we just delete the Entry for this preset
                            obj.AddPossibleSolution(new DependencySolution(DELETE_REFERENCES_ID, "Delete References".@_(), "Delete References to the Preset. Rest of Cue will stay untouched.".@_()));
                            obj.AddPossibleSolution(new DependencySolution(DELETE_REFERENCES_AES_ID, "Delete Reference and empty Cue".@_(), "Delete References to the Preset. If Cue is Empty it will be deleted.".@_()));
                        }
                        obj.AddPossibleSolution(new DependencySolution(DELETE_ID, "Delete".@_(), "Deletes the Cue.".@_()));
                        obj.AddPossibleSolution(new DependencySolution(MERGE_ID, "Merge".@_(), "Merge Content of Preset into Cue and delete Reference.".@_()));

                        sceneListMetaDatas[sl.ID].AddDependency(obj);
                    }
                }
                
                IEnumerable<ISceneEntry> entries = GetDependendObjects<ISceneEntry, IPreset>(p);
                Dictionary<string, DependencyMetadata> sceneMetaDatas = new Dictionary<string, DependencyMetadata>();
                Dictionary<string, DependencyMetadata> presetMetaDatas = new Dictionary<string, DependencyMetadata>();
                foreach (ISceneEntry e in entries) {
                    // Entries held by another preset are grouped under a node for that preset;
                    // pe.Preset is p here, so the label reads p's name, then the property name.
                    if (e.EntryContainer is IPreset) {
                        IPreset pr = (IPreset)e.EntryContainer;
                        IPresetEntry pe = (IPresetEntry)e;
                        if (!presetMetaDatas.ContainsKey(pr.ID)) presetMetaDatas[pr.ID] = new DependencyMetadata(pr.ID, "Preset".@_(), pr.Name, pr.FQN);
                        DependencyObject obj = new DependencyObject(pe.ID, "Preset Entry".@_(), pe.Preset.Name + "-->" + pe.DeviceProperty.Name, EngineID, e.FQN);
                        obj.AddPossibleSolution(new DependencySolution(DELETE_REFERENCES_ID, "Delete References".@_(), "Delete References to the Preset. Rest of Cue will stay untouched.".@_()));
                        obj.AddPossibleSolution(new DependencySolution(DELETE_REFERENCES_AES_ID, "Delete Reference and empty Cue".@_(), "Delete References to the Preset. If Cue is Empty it will be deleted.".@_()));
                        obj.AddPossibleSolution(new DependencySolution(MERGE_ID, "Merge".@_(), "Merge Content of Preset into Cue and delete Reference.".@_()));
                        presetMetaDatas[pr.ID].AddDependency(obj);
                    }
                    // Entries in scenes of cue lists get a cue node under the cue-list node.
                    // Entries in any other container match neither branch and are left out of the
                    // tree.
                    if (e.EntryContainer is IScene && ((IScene)e.EntryContainer).SceneContainer is ISceneList) {
                        IScene s = (IScene)e.EntryContainer;
                        ISceneList sl = (ISceneList)s.SceneContainer;
                        if (!sceneListMetaDatas.ContainsKey(sl.ID))
                            sceneListMetaDatas[sl.ID] = new DependencyMetadata(sl.ID, "Cuelist".@_(), sl.Name, sl.FQN);
                        // A cue node is created and linked to its list only once; for example,
                        // three entries in one cue give one cue node with three dependencies.
                        if (!sceneMetaDatas.ContainsKey(s.ID)) {
                            sceneMetaDatas[s.ID] = new DependencyMetadata(s.ID, "Cue".@_(), s.Name, s.FQN);
                            sceneListMetaDatas[sl.ID].AddChild(sceneMetaDatas[s.ID]);
                        }
                        // Entry objects get no plain Delete option, only reference deletion and
                        // merge.
                        DependencyObject obj = new DependencyObject(e.ID, "Cue Entry".@_(), e.DeviceProperty.Name, EngineID, e.FQN);
                        obj.AddPossibleSolution(new DependencySolution(DELETE_REFERENCES_ID, "Delete References".@_(), "Delete References to the Preset. Rest of Cue will stay untouched.".@_()));
                        obj.AddPossibleSolution(new DependencySolution(DELETE_REFERENCES_AES_ID, "Delete Reference and empty Cue".@_(), "Delete References to the Preset. If Cue is Empty it will be deleted.".@_()));
                        obj.AddPossibleSolution(new DependencySolution(MERGE_ID, "Merge".@_(), "Merge Content of Preset into Cue and delete Reference.".@_()));
                        sceneMetaDatas[s.ID].AddDependency(obj);
                    }
                }

                // Cue-list nodes are attached before referring-preset nodes. Example: if P is used
                // by preset scene S1 in list L, by entry E in cue S2 of L and by entry F in preset
                // Q, the tree is P → L (S1; S2 → E) and P → Q (F).
                sceneListMetaDatas.Values.ForEach(c => md.AddChild(c));
                presetMetaDatas.Values.ForEach(c => md.AddChild(c));

                return md;

            } else {
                return null;
            }

        }

        /// <summary>
        /// Resolves obj by its FQN through NamingManager, so the object must still be registered
        /// under that name. Any combination of object and solution that matches no branch below
        /// changes nothing.
        /// </summary>
        public override void ProcessDependencySolution(DependencyObject obj, object key) {
            if (key is IPreset) {
                IPreset p = (IPreset)key;
                object objkey = NamingManager.getInstance().lookup(obj.FQN);

                if (objkey is IScene) {
                    IScene s = (IScene)objkey;
                    // Delete and Merge act only on cues that sit in a cue list.
                    if (obj.Solution.ID == DELETE_ID && s.SceneContainer is ISceneList) {
                        ISceneList sc = (ISceneList)s.SceneContainer;
                        sc.removeScene(s);
                    } else if (obj.Solution.ID == MERGE_ID && s.SceneContainer is ISceneList) {
                        ISceneList sc = (ISceneList)s.SceneContainer;
                        // Merge applies only to the concrete PresetScene. It swaps in a scene
                        // built from the preset and reuses the index and GUI trigger value read
                        // before removeScene.
                        if (s is PresetScene) {
                            IScene news = SceneTools.CreateFromPreset((PresetScene)s);
                            int idx = s.SceneIndex;
                            org.symefen.lumos.Kernel.Scene.Trigger.TriggerValue tv = s.GUITriggerValue;
                            sc.removeScene(s);
                            sc.insertScene(news, idx, tv, true);
                        }
                    }
                }
                if (objkey is ISceneEntry) {
                    ISceneEntry e = (ISceneEntry)objkey;
                    IEntryContainer obje = e.EntryContainer;
                    // Both reference-deleting options first remove the entry; they differ only
                    // when this leaves a cue empty.
                    if (obj.Solution.ID == DELETE_REFERENCES_ID || obj.Solution.ID == DELETE_REFERENCES_AES_ID) {
                        obje.deleteSceneEntrys(e.ToEnumerable());
                        // Example: if this preset entry was the cue's only entry,
                        // DeleteReferenceAndEmptyScene removes the cue from its list; otherwise
                        // the cue stays, carrying a comment. An emptied preset container is left
                        // as it is.
                        if (obje.SceneEntrys.Count == 0 && obje is IScene) {
                            IScene s = (IScene)obje;
                            if (obj.Solution.ID == DELETE_REFERENCES_AES_ID && s.SceneContainer is ISceneList) {
                                ((ISceneList)s.SceneContainer).removeScene(s);
                            } else
                                SceneTools.AttachComment(s, "Empty because of deleted PresetEntry!");
                        }
                    } else if (obj.Solution.ID == MERGE_ID && e is IPresetEntry) {
                        // Replaces the preset entry with a converted entry in the same slot; idx
                        // is read before deletion so the insert restores the original position.
                        ISceneEntry news = SceneEntryTools.CreateFromPresetEntry((IPresetEntry)e);
                        int idx = obje.SceneEntrys.IndexOf(e);
                        obje.deleteSceneEntrys(e.ToEnumerable());
                        obje.insertSceneEntrys(news.ToEnumerable(), idx);
                    }
                }
            }
        }
    }
}
