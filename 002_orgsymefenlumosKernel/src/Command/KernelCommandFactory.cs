/*
 * Exposes kernel operations as named command methods. Most of them resolve an ID or a session name
 * through a singleton manager (scene lists, presets, devices, executors, timecodes, masters, input
 * graphs, power sources) and forward the call to the object they find. An ID that does not resolve
 * usually gives a silent no-op or a null, false or -1 result, and several delete commands return a
 * nullable bool so a caller can tell an unknown ID (null) from a refused operation (false).
 * Programmer commands share one path: the session's SessionProgrammer supplies a programmer scene,
 * which is copied through a ProgrammerFilterPredicate before it is inserted, merged, appended,
 * subtracted or stored as a preset. Some commands build on others, such as storeProgrammerExecutor
 * calling insertProgrammerSceneAt, copyScenelist calling copySceneToScenelist and CloneBank
 * calling the private CloneConnection overload. The factory itself holds no state apart from the
 * static logger.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using org.symefen.lumos.Kernel;
using org.symefen.lumos.Kernel.Audio;
using org.symefen.lumos.Kernel.Beat;
using org.symefen.lumos.Kernel.DeviceProperties;
using org.symefen.lumos.Kernel.DeviceProperties.SubProperties;
using org.symefen.lumos.Kernel.Devices;
using org.symefen.lumos.Kernel.DMX;
using org.symefen.lumos.Kernel.DMX.Register;
using org.symefen.lumos.Kernel.Electricity;
using org.symefen.lumos.Kernel.Executor;
using org.symefen.lumos.Kernel.GUISession;
using org.symefen.lumos.Kernel.HAL.Affinity;
using org.symefen.lumos.Kernel.HAL.Lists;
using org.symefen.lumos.Kernel.Input.v2;
using org.symefen.lumos.Kernel.Input.v2.Bank;
using org.symefen.lumos.Kernel.Misc;
using org.symefen.lumos.Kernel.Mixer;
using org.symefen.lumos.Kernel.Naming;
using org.symefen.lumos.Kernel.PropertyType;
using org.symefen.lumos.Kernel.PropertyValue;
using org.symefen.lumos.Kernel.PropertyValue.Attachable;
using org.symefen.lumos.Kernel.PropertyValue.Attachable.Adapter;
using org.symefen.lumos.Kernel.PropertyValue.Effect;
using org.symefen.lumos.Kernel.PropertyValue.EffectVisalizationData;
using org.symefen.lumos.Kernel.PropertyValue.Filter;
using org.symefen.lumos.Kernel.Project;
using org.symefen.lumos.Kernel.Resource;
using org.symefen.lumos.Kernel.Scene;
using org.symefen.lumos.Kernel.Scene.Entry;
using org.symefen.lumos.Kernel.Scene.Preset;
using org.symefen.lumos.Kernel.Scene.Trigger;
using org.symefen.lumos.Kernel.SceneList;
using org.symefen.lumos.Kernel.Timecode;
using ILumosKernel = LumosLIB.ILumosKernel;
using org.symefen.lumos.Kernel.Master;
using org.symefen.lumos.Kernel.Scene.Fanning;
using LumosLIB.Kernel.Log;
using LumosLib = LumosLIB.Kernel.ParameterBase;
using LumosLIB.Tools;
using LumosLIB.Kernel.Scene.Fanning;
using LumosLIB.Kernel.Devices;
using LumosLIB.Kernel;
using LumosLIB.Kernel.Devices.Descriptor;
using LumosLIB.GUI.Windows.Programmer;
using log4net.Util;

namespace org.symefen.lumos.Kernel.Command
{
	/// <summary>
	/// Public instance methods are the commands; the base constructor receives the name "Kernel"
	/// and the flag true. Any state a command changes lives in the singleton managers, not in this
	/// object.
	/// </summary>
	public sealed class KernelCommandFactory : ReflectionCommandFactory {

        /// <summary>
        /// One logger shared by all commands. It records debug lines for membership changes,
        /// warnings from effect parameter setup, and errors from graph deletion and edge creation.
        /// </summary>
        private static readonly ILumosLog log = LumosLogger.getInstance(typeof(KernelCommandFactory));

        public KernelCommandFactory() : base("Kernel", true)
        {
            
        }

        /// <summary>
        /// This is the only command here marked with the CLIENT security level, and it has the
        /// smallest Timeout value in the class. The other Timeout attributes use 30000, 60000 or
        /// 180000 for device creation and project commands.
        /// </summary>
        [SecurityLevel(SecurityLevel.CLIENT)]
		[Timeout(500)]
		public Object lookup(String path)
		{
			// The result is typed as Object, so the caller gets whatever the naming manager
			// resolves for the path, including null.
			return NamingManager.getInstance().lookup(path);
		}

        /// <summary>
        /// Returns null when the scene list is unknown, but an empty list when the list exists and
        /// nothing matches. Non-temporary programmer groups are resolved as whole groups, while
        /// temporary groups are expanded into their device states and resolved one device at a
        /// time. Example: a programmer holding saved group G plus a temporary selection of D1 and
        /// D2 makes three lookups (G, D1, D2), and any lookup that yields null is dropped.
        /// </summary>
        public List<PropertyValueSource> getProgrammerSourceByScenelistAndIndex(string sessionName, string listID, int index)
        {
            ISceneList list = SceneListManager.getInstance().GetSceneListByID(listID);
            if(list == null)
                return null;

            List<PropertyValueSource> sources = new List<PropertyValueSource>();

            // Full view mode is requested because the second loop reads the DeviceStates of
            // temporary groups from this same result.
            IList<GroupState> allGroupStates = getProgrammerState(sessionName, EViewMode.Full);
            foreach (GroupState groupState in allGroupStates.Where(g => !g.Temporary))
            {
                PropertyValueSource source = PropertyValueSourceTools.FromScenelistAndIndexForGroup(groupState.ID, groupState.PropertyID, list, index);
                if(source != null) sources.Add(source);
            }
            foreach (DeviceState deviceState in allGroupStates.Where(g => g.Temporary).SelectMany(c => c.DeviceStates))
            {
                PropertyValueSource source = PropertyValueSourceTools.FromScenelistAndIndexForDevice(deviceState.ID, deviceState.PropertyID, list, index);
                if (source != null) sources.Add(source);
            }

            return sources;
        }

        /// <summary>
        /// The new list's ID is returned without a null check, so the manager must always return a
        /// list here.
        /// </summary>
        public string createScenelist()
        {
            ISceneList list = SceneListManager.getInstance().createNewSceneList();
            return list.ID;
        }

		/// <summary>
		/// Tri-state result: null when no list has this ID, otherwise whatever removeSceneList
		/// reports.
		/// </summary>
		public bool? deleteScenelist(String listID)
		{
            ISceneList list = SceneListManager.getInstance().GetSceneListByID(listID);
            if (list != null)
                return SceneListManager.getInstance().removeSceneList(list);
            return null;
		}

		/// <summary>
		/// Like the transport commands that follow (stop, pause, go back, go to, go next, go,
		/// load), an unknown list ID is ignored without error or return value.
		/// </summary>
		public void playScenelist(string listID)
		{
			ISceneList list = SceneListManager.getInstance().GetSceneListByID(listID);
		    if (list == null)
		        return;
		    list.play();
		}

		public void stopAllScenelists()
		{
		    SceneListManager.getInstance().StopAllCuelists();
		}

		public void stopScenelist(string listID)
		{
            ISceneList list = SceneListManager.getInstance().GetSceneListByID(listID);
            if (list == null)
                return;
            list.stop();
		}

		public void pauseScenelist(string listID)
		{
		    ISceneList list = SceneListManager.getInstance().GetSceneListByID(listID);
		    if (list == null)
		        return;
		    list.pause();
		}

		public void goBackScenelist(string listID)
		{
            ISceneList list = SceneListManager.getInstance().GetSceneListByID(listID);
            if (list == null)
                return;
            list.goBack();
		}

		public void goToScenelist(string listID, int index)
		{
		    ISceneList list = SceneListManager.getInstance().GetSceneListByID(listID);
		    if (list == null)
		        return;
		    list.goTo(index);
		}

		/// <summary>
		/// The index is handed to goNext unchanged; this method does not check its range.
		/// </summary>
		public void goNextScenelist(string listID, int index)
		{
		    ISceneList list = SceneListManager.getInstance().GetSceneListByID(listID);
		    if (list == null)
		        return;
		    list.goNext(index);
        }

        public void goScenelist(string listID)
        {
            ISceneList list = SceneListManager.getInstance().GetSceneListByID(listID);
            if (list == null)
                return;
            list.go();
        }

        public void loadScenelist(string listID, int index)
        {
            ISceneList list = SceneListManager.getInstance().GetSceneListByID(listID);
            if (list == null)
                return;
            list.load(index);
        }

        /// <summary>
        /// The mixer snapshot is taken only after the list is known to exist, so an unknown list ID
        /// costs no snapshot. The scene is named "Sum" and appended at the end.
        /// </summary>
        public void addSumScene(string sessionName, string listId)
        {
            ISceneList sceneList = SceneListManager.getInstance().GetSceneListByID(listId);
            if (sceneList != null)
            {
                IScene scene = SYMEFENMixer.getInstance().getSnapshot(sessionName);
                scene.Name = "Sum";
                sceneList.addScene(scene);
            }
        }

        /// <summary>
        /// Like addSumScene, but the snapshot is limited to the session's currently selected device
        /// group and the scene is named "PSum".
        /// </summary>
        public void addPSumScene(string sessionName, string listId)
        {
            ISceneList sceneList = SceneListManager.getInstance().GetSceneListByID(listId);
            if (sceneList != null)
            {
                IDeviceGroup group = DeviceManager.getInstance().getSelectedDeviceGroup(sessionName);
                IScene scene = SYMEFENMixer.getInstance().getSnapshot(sessionName, group);
                scene.Name = "PSum";
                sceneList.addScene(scene);
            }
        }

        /// <summary>
        /// Both the list and the preset must resolve, otherwise nothing happens. The new scene
        /// refers to the preset instead of copying its values, and its name is set after insertion,
        /// for example "--&gt; Warm" for a preset named Warm.
        /// </summary>
        public void insertPresetSceneAt(string listID, int index, string presetId)
        {
            ISceneList sceneList = SceneListManager.getInstance().GetSceneListByID(listID);
            IPreset preset = PresetManager.getInstance().GetPresetByID(presetId);
            if (sceneList != null && preset != null)
            {
                IPresetScene sceneEntry = SceneFactory.CreatePresetScene();
                sceneEntry.Preset = preset;

                sceneList.insertScene(sceneEntry, index);
                sceneEntry.Name = "--> " + preset.Name;
            }
        }

        /// <summary>
        /// The entry refers to another scene list and carries the action to run on it. The name is
        /// built after insertion from the camel-cased action, a colon and the target list's name.
        /// </summary>
        public void insertScenelistSceneAt(string listID, int index, string scenelistId, EScenelistAction action)
        {
            ISceneList sceneList = SceneListManager.getInstance().GetSceneListByID(listID);
            ISceneList targetSceneList = SceneListManager.getInstance().GetSceneListByID(scenelistId);
            if (sceneList != null && targetSceneList != null)
            {
                IScenelistScene sceneEntry = SceneFactory.CreateScenelistScene();
                sceneEntry.Scenelist = targetSceneList;
                sceneEntry.Action = action;

                sceneList.insertScene(sceneEntry, index);
                sceneEntry.Name = action.ToCamelcase() + ": " + targetSceneList.Name;
            }
        }

        public void insertAudioSceneAt(string listID, int index, string audioRescourceName, EAudioAction action)
        {
            ISceneList sceneList = SceneListManager.getInstance().GetSceneListByID(listID);
            // The audio resource is matched by exact, case-sensitive name, and the first match
            // wins. Only the name is stored in the scene, not the metadata object.
            AudioMetadata audioMeta = AudioManager.getInstance().AudioMetadata.FirstOrDefault(am => string.Equals(am.Name, audioRescourceName));

            if (sceneList != null && audioMeta != null)
            {
                IAudioScene sceneEntry = SceneFactory.CreateAudioScene();
                sceneEntry.AudioRescourceName = audioMeta.Name;
                sceneEntry.Action = action;

                sceneList.insertScene(sceneEntry, index);
                sceneEntry.Name = action.ToCamelcase() + ": " + audioMeta.Name;
            }
        }

        /// <summary>
        /// Chooses between two storing modes. The scene-copy path is used when the predicate is
        /// null, splits into anything but exactly one part, that part fails Exactly(1, true), or
        /// its only destination is neither Preset nor EffectPreset. Otherwise the programmer
        /// content is first stored as a new preset, and the list receives either a reference to it
        /// (Preset) or a plain scene built from its entries (EffectPreset).
        /// </summary>
        public void insertProgrammerSceneAt(string sessionName, string listID, int index, ProgrammerFilterPredicate predicate)
        {
            // The session is looked up before the list check and is only used on the scene-copy
            // path.
            ISession session = Session.getSessionInstance(sessionName);
            SceneList.ISceneList sceneList = SceneListManager.getInstance().GetSceneListByID(listID);
            if (sceneList != null)
            {
                // When predicate is null, splitedPredicates is null too. The predicate == null
                // test below comes first in the condition, so the null list is never read.
                var splitedPredicates = predicate?.SplitByDestinationSources().ToList();

                if (predicate == null || splitedPredicates.Count != 1 || !splitedPredicates[0].DestinationSources.Exactly(1, true) ||
                    !splitedPredicates[0].DestinationSources[0].Type.EqualsOne(EPropertyValueSourceType.Preset, EPropertyValueSourceType.EffectPreset))
                {
                    // The default overload of getProgrammerScene is used here. The subtract
                    // commands and the preset preview commands call getProgrammerScene(false)
                    // instead.
                    IScene programmerScene = session.SessionProgrammer.getProgrammerScene();
                    // copy(predicate) gives a filtered copy, so the stored scene does not share
                    // entries with the live programmer.
                    IScene newScene = programmerScene.copy(predicate);
                    sceneList.insertScene(newScene, index);
                }
                else
                {
                    // addProgrammerPreset filters the programmer with the full predicate and
                    // returns the new preset's ID, which may be null.
                    var sourceID = addProgrammerPreset(sessionName, predicate);
                    if (splitedPredicates[0].DestinationSources[0].Type == EPropertyValueSourceType.Preset)
                    {
                        insertPresetSceneAt(listID, index, sourceID);
                    }
                    else
                    {
                        // For effect presets the preset is looked up again and its entries are
                        // copied into a new scene. Nothing is inserted if the lookup finds no
                        // preset.
                        var sourcePreset = PresetManager.getInstance().GetPresetByID(sourceID);
                        if (sourcePreset != null)
                        {
                            var scene = SceneFactory.CreateScene();
                            // Each preset entry is turned into a new scene entry by
                            // SceneEntryTools.CreateFromSceneEntry, so this scene holds its own
                            // entries, unlike the preset-reference scene built in the Preset
                            // branch.
                            scene.addSceneEntrys(sourcePreset.SceneEntrys.Select(SceneEntryTools.CreateFromSceneEntry));
                            sceneList.insertScene(scene, index);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Replaces the scene at index with a filtered copy of the programmer while keeping the old
        /// scene's settings. The order matters: properties are copied and the GUI trigger value is
        /// read from the old scene before it is removed, and the new scene is then inserted at the
        /// same index with that trigger value.
        /// </summary>
        public void replaceWithProgrammerSceneAt(string sessionName, string listID, int index, ProgrammerFilterPredicate predicate)
        {
            ISession session = Session.getSessionInstance(sessionName);
            SceneList.ISceneList sceneList = SceneListManager.getInstance().GetSceneListByID(listID);
            if (sceneList != null)
            {
                IScene programmerScene = session.SessionProgrammer.getProgrammerScene();
                IScene oldScene = sceneList[index];
                IScene newScene = programmerScene.copy(predicate);
                oldScene.CopyPropertiesTo(newScene);
                TriggerValue triggerValue = oldScene.GUITriggerValue;
                sceneList.removeScene(oldScene);
                sceneList.insertScene(newScene, index, triggerValue, false);
            }
        }

        /// <summary>
        /// Merges programmer content into existing targets in one of two ways. With a null
        /// predicate, or when no split part names a destination, the filtered programmer is merged
        /// into the scene at index. An empty split list also takes this path, because All returns
        /// true for an empty sequence.
        /// </summary>
        public void mergeProgrammerSceneAt(string sessionName, string listID, int index, ProgrammerFilterPredicate predicate)
        {
            ISession session = Session.getSessionInstance(sessionName);
            SceneList.ISceneList sceneList = SceneListManager.getInstance().GetSceneListByID(listID);
            if (sceneList != null)
            {
                IScene programmerScene = session.SessionProgrammer.getProgrammerScene();

                var splitByResults = predicate?.SplitByDestinationSources().ToList();
                if (predicate == null || splitByResults.All(c => c.DestinationSources.Empty()))
                {
                    IScene oldScene = sceneList[index];
                    IScene newScene = programmerScene.copy(predicate);
                    oldScene.Merge(newScene);
                }
                else
                {
                    // Each split part is copied on its own, and only its first destination source
                    // decides the target. A Scenelist destination names a scene inside this list
                    // by ID; Preset and EffectPreset name a preset by ID. Other source types are
                    // ignored, and index is not used here.
                    foreach (var splitByResult in splitByResults)
                    {
                        IScene newScene = programmerScene.copy(splitByResult);

                        switch (splitByResult.DestinationSources[0].Type)
                        {
                            case EPropertyValueSourceType.Scenelist:
                                IScene oldScene = sceneList[splitByResult.DestinationSources[0].ID];
                                oldScene.Merge(newScene);
                                break;
                            case EPropertyValueSourceType.Preset:
                            case EPropertyValueSourceType.EffectPreset:
                                IPreset oldPreset = PresetManager.getInstance().GetPresetByID(splitByResult.DestinationSources[0].ID);
                                oldPreset.Merge(newScene);
                                break;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Same two-mode dispatch as mergeProgrammerSceneAt, but calls Append on the scene or
        /// preset instead of Merge.
        /// </summary>
        public void appendProgrammerSceneAt(string sessionName, string listID, int index, ProgrammerFilterPredicate predicate)
        {
            ISession session = Session.getSessionInstance(sessionName);
            SceneList.ISceneList sceneList = SceneListManager.getInstance().GetSceneListByID(listID);
            if (sceneList != null)
            {
                IScene programmerScene = session.SessionProgrammer.getProgrammerScene();

                var splitByResults = predicate?.SplitByDestinationSources().ToList();
                if (predicate == null || splitByResults.All(c => c.DestinationSources.Empty()))
                {
                    IScene oldScene = sceneList[index];
                    IScene newScene = programmerScene.copy(predicate);
                    oldScene.Append(newScene);
                }
                else
                {
                    foreach (var splitByResult in splitByResults)
                    {
                        IScene newScene = programmerScene.copy(splitByResult);

                        switch (splitByResult.DestinationSources[0].Type)
                        {
                            case EPropertyValueSourceType.Scenelist:
                                IScene oldScene = sceneList[splitByResult.DestinationSources[0].ID];
                                oldScene.Append(newScene);
                                break;
                            case EPropertyValueSourceType.Preset:
                            case EPropertyValueSourceType.EffectPreset:
                                IPreset oldPreset = PresetManager.getInstance().GetPresetByID(splitByResult.DestinationSources[0].ID);
                                oldPreset.Append(newScene);
                                break;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Same two-mode dispatch as mergeProgrammerSceneAt, but calls Subtract. The programmer
        /// scene is fetched with getProgrammerScene(false), unlike the merge and append commands.
        /// </summary>
        public void subtractProgrammerSceneAt(string sessionName, string listID, int index, ProgrammerFilterPredicate predicate)
        {
            ISession session = Session.getSessionInstance(sessionName);
            SceneList.ISceneList sceneList = SceneListManager.getInstance().GetSceneListByID(listID);
            if (sceneList != null)
            {
                IScene programmerScene = session.SessionProgrammer.getProgrammerScene(false);

                var splitByResults = predicate?.SplitByDestinationSources().ToList();
                if (predicate == null || splitByResults.All(c => c.DestinationSources.Empty()))
                {
                    IScene oldScene = sceneList[index];
                    IScene newScene = programmerScene.copy(predicate);
                    oldScene.Subtract(newScene);
                }
                else
                {
                    foreach (var splitByResult in splitByResults)
                    {
                        IScene newScene = programmerScene.copy(splitByResult);

                        switch (splitByResult.DestinationSources[0].Type)
                        {
                            case EPropertyValueSourceType.Scenelist:
                                IScene oldScene = sceneList[splitByResult.DestinationSources[0].ID];
                                oldScene.Subtract(newScene);
                                break;
                            case EPropertyValueSourceType.Preset:
                            case EPropertyValueSourceType.EffectPreset:
                                IPreset oldPreset = PresetManager.getInstance().GetPresetByID(splitByResult.DestinationSources[0].ID);
                                oldPreset.Subtract(newScene);
                                break;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Returns null only when the list is unknown. Otherwise the scene is looked up by ID and
        /// the list's removeScene result is returned.
        /// </summary>
        public bool? deleteSceneFromScenelist(string listId, string sceneId)
        {
            SceneList.ISceneList sceneList = SceneListManager.getInstance().GetSceneListByID(listId);
            if (sceneList != null)
            {
                IScene scene = sceneList[sceneId];
                return sceneList.removeScene(scene);
            }

            return null;
        }

        public void moveSceneInScenelist(string listId, string sceneId, int destIndex)
        {
            SceneList.ISceneList sceneList = SceneListManager.getInstance().GetSceneListByID(listId);
            if (sceneList != null)
            {
                sceneList.moveScene(sceneId, destIndex);
            }
        }

        /// <summary>
        /// Returns the copy's SceneIndex after it has been added, or -1 when either list or the
        /// scene is unknown. The copy keeps the original's GUI trigger value.
        /// </summary>
        public int copySceneToScenelist(string listId, string sceneId, string destListId, int destIndex)
        {
            SceneList.ISceneList sceneList = SceneListManager.getInstance().GetSceneListByID(listId);
            SceneList.ISceneList destSceneList = SceneListManager.getInstance().GetSceneListByID(destListId);

            if (sceneList != null && destSceneList != null)
            {
                IScene scene = sceneList[sceneId];
                if (scene != null)
                {
                    IScene copy = scene.copy();

                    // The "Copy of" name is only applied within the same list. LumosTools.NextName
                    // gets all existing names in the destination, so a repeated copy does not
                    // reuse a name already there.
                    if (destListId == listId)
                    {
                        //if same scenelist copy replace name with "Copy of " + original scene name
                        copy.Name = LumosTools.NextName(destSceneList.Scenes.Select(c => c.Name), "Copy of " + copy.Name);
                    }

                    // A negative destIndex appends to the end; zero or more inserts at that
                    // position.
                    if (destIndex < 0)
                        destSceneList.addScene(copy, scene.GUITriggerValue, false);
                    else
                        destSceneList.insertScene(copy, destIndex, scene.GUITriggerValue, false);

                    return copy.SceneIndex;
                }
            }

            return -1;
        }

        /// <summary>
        /// Creates a list with a cloned configuration and copies every scene into it at the scene's
        /// own SceneIndex. The destination ID differs from the source ID, so copySceneToScenelist
        /// keeps the original scene names. Returns the new list's ID, or null for an unknown
        /// source.
        /// </summary>
        public string copyScenelist(string listId)
        {
            SceneList.ISceneList sceneList = SceneListManager.getInstance().GetSceneListByID(listId);
            if (sceneList != null)
            {
                SceneList.ISceneList destSceneList = SceneListManager.getInstance().createNewSceneList(sceneList.CloneConfiguration());

                foreach (IScene scene in sceneList.Scenes)
                    copySceneToScenelist(sceneList.ID, scene.ID, destSceneList.ID, scene.SceneIndex);

                return destSceneList.ID;
            }

            return null;
        }

        public void reassignSceneNumbersScenelist(string listId)
        {
            SceneList.ISceneList sceneList = SceneListManager.getInstance().GetSceneListByID(listId);
            if (sceneList != null)
            {
                sceneList.reassignSceneNumbers();
            }
        }

        /// <summary>
        /// Tri-state result: null for an unknown group ID, otherwise the manager's removal result.
        /// </summary>
        public bool? deleteScenelistGroup(string groupID)
        {
            ISceneListGroup group = SceneListManager.getInstance().GetSceneListGroupByID(groupID);
            if (group != null) return SceneListManager.getInstance().removeSceneListGroup(group);

            return null;
        }

        public string createScenelistGroup()
        {
            ISceneListGroup group = SceneListManager.getInstance().createNewSceneListGroup();
            return group.ID;
        }

        /// <summary>
        /// Unknown list IDs are dropped by NotNull. Nothing happens if the group is unknown or no
        /// ID resolves, and the debug lines are written only when addSceneLists reports success.
        /// </summary>
        public void addScenelistToScenelistGroup(string groupId, string[] sceneListIDs)
        {
            ISceneListGroup group = SceneListManager.getInstance().GetSceneListGroupByID(groupId);
            List<ISceneList> sceneLists = sceneListIDs.Select(c => SceneListManager.getInstance().GetSceneListByID(c)).NotNull().ToList();
            if(group != null && sceneLists.Count > 0)
            {
                if(group.addSceneLists(sceneLists))
                {
                    foreach (ISceneList sceneList in sceneLists)
                        log.Debug("Added Scenelist {0} to Scenelist Group {1}", sceneList.Name, group.Name);
                }
            }
        }

        /// <summary>
        /// Returns null when the group is unknown or no list ID resolves, true when
        /// removeSceneLists succeeds (with one debug line per list), and false otherwise.
        /// </summary>
        public bool? deleteScenelistFromScenelistGroup(string groupID, string[] sceneListIDs)
        {
            ISceneListGroup group = SceneListManager.getInstance().GetSceneListGroupByID(groupID);
            List<ISceneList> sceneLists = sceneListIDs.Select(c => SceneListManager.getInstance().GetSceneListByID(c)).NotNull().ToList();
            if (group != null && sceneLists.Count > 0)
            {
                if (group.removeSceneLists(sceneLists))
                {
                    foreach (ISceneList sceneList in sceneLists)
                        log.Debug("Removed Scenelist {0} from Scenelist Group {1}", sceneList.Name, group.Name);

                    return true;
                }
                return false;
            }

            return null;
        }

        /// <summary>
        /// The new group receives the source group's SceneLists collection itself; this method does
        /// not duplicate the lists, and it does not copy the group's name.
        /// </summary>
        public string copyScenelistGroup(string groupID)
        {
		    ISceneListGroup group = SceneListManager.getInstance().GetSceneListGroupByID(groupID);
		    if (group != null)
		    {
                ISceneListGroup destGroup = SceneListManager.getInstance().createNewSceneListGroup();
                destGroup.addSceneLists(group.SceneLists);

                return destGroup.ID;
            }

            return null;
		}

	    /// <summary>
	    /// Returns null for an unknown group. The relative flag is passed through to
	    /// DescriptorTools.FromGroup unchanged.
	    /// </summary>
	    public DeviceGroupDescriptor getGroupDescriptor(string groupID, bool relative)
	    {
	        IDeviceGroup group = DeviceManager.getInstance().GetDeviceGroupByID(groupID);
	        if (group != null)
	            return DescriptorTools.FromGroup(group, relative);

	        return null;
	    }

        /// <summary>
        /// Brings a selection to "on". Given IDs, a selected device group is built from them (with
        /// false as the last argument); otherwise the session's current selection is used. Only the
        /// first numeric, first boolean and first enumeration property in GUIProperties order are
        /// set, to 100, TRUE and TRUE. Example: with Dimmer and Pan numeric and Shutter boolean,
        /// only Dimmer becomes 100 and Shutter TRUE.
        /// </summary>
        public void lumosProgrammer(string sessionName, string[] deviceAndGroupIDs)
        {
            ISession session = Session.getSessionInstance(sessionName);

            IGUIDeviceGroup group;
            if (deviceAndGroupIDs.NotEmpty())
            {
                group = DeviceManager.getInstance().createSelectedDeviceGroup(deviceAndGroupIDs, session.Name, false);
            }
            else
            {
                group = session.SelectedDeviceGroup;
            }

            // No selection and no IDs means there is no group, and the command does nothing.
            if (group == null) return;
 
            string properyId = group.GUIProperties.Where(c => c.PropertyType == EPropertyType.FORMAT_NUMERIC).Select(c => c.ID).FirstOrDefault();
            if (properyId != null) session.setProgrammerValue(group.ID, properyId, 100d, false);

            properyId = group.GUIProperties.Where(c => c.PropertyType == EPropertyType.FORMAT_BOOLEAN).Select(c => c.ID).FirstOrDefault();
            if (properyId != null) session.setProgrammerValue(group.ID, properyId, LumosBoolean.TRUE, false);

            properyId = group.GUIProperties.Where(c => c.PropertyType == EPropertyType.FORMAT_ENUMERATION).Select(c => c.ID).FirstOrDefault();
            if (properyId != null) session.setProgrammerValue(group.ID, properyId, LumosBoolean.TRUE, false);

        }

        /// <summary>
        /// The counterpart of lumosProgrammer: it picks the same three properties in the same way
        /// and sets them to 0, FALSE and FALSE.
        /// </summary>
        public void noxProgrammer(string sessionName, string[] deviceAndGroupIDs)
        {
            ISession session = Session.getSessionInstance(sessionName);

            IGUIDeviceGroup group;
            if (deviceAndGroupIDs.NotEmpty())
            {
                group = DeviceManager.getInstance().createSelectedDeviceGroup(deviceAndGroupIDs, session.Name, false);
            }
            else
            {
                group = session.SelectedDeviceGroup;
            }

            if (group == null) return;

            string properyId = group.GUIProperties.Where(c => c.PropertyType == EPropertyType.FORMAT_NUMERIC).Select(c => c.ID).FirstOrDefault();
            if (properyId != null) session.setProgrammerValue(group.ID, properyId, 0d, false);

            properyId = group.GUIProperties.Where(c => c.PropertyType == EPropertyType.FORMAT_BOOLEAN).Select(c => c.ID).FirstOrDefault();
            if (properyId != null) session.setProgrammerValue(group.ID, properyId, LumosBoolean.FALSE, false);

            properyId = group.GUIProperties.Where(c => c.PropertyType == EPropertyType.FORMAT_ENUMERATION).Select(c => c.ID).FirstOrDefault();
            if (properyId != null) session.setProgrammerValue(group.ID, properyId, LumosBoolean.FALSE, false);
        }

        /// <summary>
        /// The session is not checked for null, so the session name must be known. Most programmer
        /// commands below follow the same rule.
        /// </summary>
        public IList<GroupState> getProgrammerState(string sessionName, EViewMode viewMode)
        {
            ISession session = Session.getSessionInstance(sessionName);
            return session.SessionProgrammer.getProgrammerState(viewMode);
        }

        public bool deleteProgrammerValue(string sessionName, string groupID, string deviceID, string entryID)
        {
            ISession session = Session.getSessionInstance(sessionName);
            return session.SessionProgrammer.deletePropertyValue(groupID, deviceID, entryID);
        }

        public void clearProgrammer(string sessionName)
        {
            ISession session = Session.getSessionInstance(sessionName);
            session.SessionProgrammer.clear();
        }

        /// <summary>
        /// Clears only values of propertyId on the session's selected group, and does nothing when
        /// no group is selected.
        /// </summary>
        public void clearProgrammerSelective(string sessionName, string propertyId)
        {
            ISession session = Session.getSessionInstance(sessionName);
            IGUIDeviceGroup group = session.SelectedDeviceGroup;
            if (group == null) return;

            session.SessionProgrammer.clearSelective(group.ID, propertyId);
        }

        public void undoClearProgrammer(string sessionName)
        {
            ISession session = Session.getSessionInstance(sessionName);
            session.SessionProgrammer.undoClear();
        }

        public void setProgrammerOutputMode(string sessionName, EOutputMode mode)
        {
            ISession session = Session.getSessionInstance(sessionName);
            session.SessionProgrammer.setOutputMode(mode);
        }

        public void setProgrammerFilterPredicate(string sessionName, ProgrammerFilterPredicate predicate)
        {
            ISession session = Session.getSessionInstance(sessionName);
            session.SessionProgrammer.setFilterPredicate(predicate);
        }

        /// <summary>
        /// A device property ID cannot be used directly. A selected group holding only this device
        /// is created, and its property equal to the device's property gives the group-level ID
        /// that setProgrammerAttachable needs. Single throws unless exactly one device property has
        /// propID. Returns null for an unknown device.
        /// </summary>
        public IGUIPropertyAttachable setProgrammerAttachableToDevice(string sessionName, string deviceID, string propID, AttachableMetadata attachable)
        {
            IDevice device = DeviceManager.getInstance().GetDeviceByID(deviceID);
            if (device != null)
            {
                IGUIDeviceProperty prop = device.GUIProperties.Single(c => c.ID.Equals(propID));
                IDeviceGroup group = DeviceManager.getInstance().createSelectedDeviceGroup(new[] {device.ID}, sessionName, false);
                string propertyID = group.GUIProperties.Single(c => c.Equals(prop)).ID;

                return setProgrammerAttachable(sessionName, group.ID, propertyID, attachable);
            }

            return null;
        }

        /// <summary>
        /// Group IDs already match what the programmer expects, so this simply delegates.
        /// </summary>
        public IGUIPropertyAttachable setProgrammerAttachableToGroup(string sessionName, string groupID, string propID, AttachableMetadata attachable)
        {
            return setProgrammerAttachable(sessionName, groupID, propID, attachable);
        }

        public IGUIPropertyAttachable setProgrammerAttachable(string sessionName, string groupID, string propID, AttachableMetadata attachable)
        {
            ISession session = Session.getSessionInstance(sessionName);
            return session.SessionProgrammer.addPropertyAttachable(groupID, propID, attachable);
        }

        public object deleteProgrammerAttachable(string sessionName, string attachableID)
        {
            ISession session = Session.getSessionInstance(sessionName);
            return session.SessionProgrammer.deletePropertyAttachable(attachableID);
        }

        //modify programmer to be in edit mode for a scene.
        public void editSceneInProgrammer(string sessionName, string listId, string sceneId, bool blind)
        {
            // Only scenes of type Scene are edited. A copy goes into the programmer, so edits do
            // not touch the stored scene directly. Output mode: blind forces BLINDED; otherwise a
            // programmer that is currently BLINDED becomes ACTIVE, and any other mode is kept. A
            // ScenelistContentSource naming the list and scene is passed along with the copy.
            ISession session = Session.getSessionInstance(sessionName);
            SceneList.ISceneList sceneList = SceneListManager.getInstance().GetSceneListByID(listId);

            if (sceneList != null && sceneList[sceneId] != null)
            {
                IScene scene = sceneList[sceneId];
                if (scene.Type == ESceneType.Scene)
                {
                    session.SessionProgrammer.SetEditScene(scene.copy(),
                        blind
                            ? EOutputMode.BLINDED
                            : session.SessionProgrammer.OutputMode == EOutputMode.BLINDED ? EOutputMode.ACTIVE : session.SessionProgrammer.OutputMode,
                        new ScenelistContentSource(listId, sceneId));

                    // Builds the selection from the scene's entries. A temporary entry group
                    // contributes its member devices and groups, and a saved group contributes its
                    // own ID; Distinct removes repeats before the selection is created in the
                    // session.
                    string[] groups = scene.SceneEntrys.SelectMany(se => se.DeviceGroup.Temporary ? se.DeviceGroup.DevicesAndGroups : se.DeviceGroup.ToEnumerable<IDeviceOrGroup>()).Select(d => d.ID).Distinct().ToArray();
                    createSelectedDeviceGroup(session.Name,  groups);
                }
            }
        }

        /// <summary>
        /// Writes the programmer back to wherever it was loaded from, through the programmer's
        /// ContentSource. Nothing happens for an unknown session or when no content source is set,
        /// and the programmer is cleared only after Update has run.
        /// </summary>
        public void updateOriginOfSceneInProgrammer(string sessionName, bool clearProgrammer, ProgrammerFilterPredicate predicate)
        {
            ISession session = Session.getSessionInstance(sessionName);
            if(session == null) return;

            if(session.SessionProgrammer.ContentSource != null)
            {
                session.SessionProgrammer.ContentSource.Update(sessionName, predicate);
                if(clearProgrammer)
                    session.SessionProgrammer.clear();
            }
        }

        /// <summary>
        /// Snapshot commands forward the name to the session programmer without checks of their
        /// own.
        /// </summary>
        public void writeProgrammerSnapshot(string sessionName, string snapshotName)
        {
            ISession session = Session.getSessionInstance(sessionName);
            session.SessionProgrammer.writeSnapshot(snapshotName);
        }

        public void loadProgrammerSnapshot(string sessionName, string snapshotName)
        {
            ISession session = Session.getSessionInstance(sessionName);
            session.SessionProgrammer.loadSnapshot(snapshotName);
        }

        public void clearProgrammerSnapshots(string sessionName)
        {
            ISession session = Session.getSessionInstance(sessionName);
            session.SessionProgrammer.clearSnapshots();
        }

        public IList<AttachableState> getAttachableState(string sessionName, string[] incDevIds)
        {
            ISession session = Session.getSessionInstance(sessionName);
            return session.SessionProgrammer.getAttachableState(incDevIds);
        }

        /// <summary>
        /// Copies every programmer value of fromGroup in one session onto toGroup in another,
        /// including attachables. Nothing happens unless both sessions and the target group
        /// resolve. A value whose property has no equal in the target group's PropertiesUnion is
        /// skipped, and each attachable that cannot be recreated is skipped on its own without
        /// aborting the rest.
        /// </summary>
        public void copyProgrammerValues(string fromSessionName, string fromGroup, string toSessionName, string toGroup)
        {
            ISession fromSession = Session.getSessionInstance(fromSessionName);
            ISession toSession = Session.getSessionInstance(toSessionName);
            IDeviceGroup defaultGroup = DeviceManager.getInstance().GetDeviceGroupByID(toGroup);

            if(fromSession != null && toSession != null && defaultGroup != null)
            {
                foreach (IPropertyValue val in fromSession.SessionProgrammer.getPropertyValues(fromGroup))
                {
                    // Properties are matched by equality, not by ID, because the same property has
                    // a different ID in each group.
                    IDeviceProperty prop = defaultGroup.PropertiesUnion.FirstOrDefault(c => c.Equals(val.Property));
                    if (prop != null)
                    {
                        // The value is set before its attachables, so the target property holds a
                        // value before attachables are added to it.
                        toSession.setProgrammerValue(toGroup, prop.ID, val.GUIValue, false);

                        foreach (var attachable in val.GUIValueAttachables)
                        {
                            IGUIDevicePropertyBase destProp = prop;
                            // An attachable on a sub-property is placed on the sub-property of the
                            // same name, searched at any depth under the target property. If none
                            // is found, destProp becomes null and this attachable is skipped.
                            if(attachable.AttachedToSubProperty != null)
                                destProp = destProp.Traverse(c => c.GUISubProperties).FirstOrDefault(c => c.Name == attachable.AttachedToSubProperty);
                    
                            if (destProp == null)
                            {
                                continue;
                            }

                            // A new attachable is taken from the available attachables by name,
                            // because the source instance belongs to the other session.
                            var programmerAttachable = AttachableManager.getInstance().AvailableAttachables.FirstOrDefault(c => c.Name == attachable.Attachable.Name);
                            if (programmerAttachable == null)
                            {
                                continue;
                            }

                            // canAttachToProperty tries destProp.ID first as a property and then
                            // as a sub-property of toGroup.
                            if (!canAttachToProperty(programmerAttachable, toGroup, destProp.ID))
                            {
                                continue;
                            }

                            var programmerVal = setProgrammerAttachable(toSessionName, toGroup, destProp.ID, programmerAttachable);
                            if (programmerVal == null)
                            {
                                continue;
                            }

                            // Parameters are copied one by one. A null source value or a refused
                            // setParameter is only logged at debug level, so the attachable stays
                            // in place with whatever parameters succeeded.
                            foreach (var parameter in attachable.Attachable.Parameters)
                            {
                                var value = attachable.Attachable.getParameter(parameter);
                                if (value != null)
                                {
                                    if (!programmerVal.setParameter(parameter, value))
                                        log.Debug("Unable to set Parameter {0} of Attachable {1} to Value {2}.", parameter.Name, programmerVal.Name, value);
                                }
                                else
                                {
                                    log.Debug("Return Value of Parameter {0} in Attachable {1} is null!", parameter.Name, attachable.Attachable.Name);
                                }
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Uses the two-argument overload of createSelectedDeviceGroup, unlike the calls elsewhere
        /// in this class that pass false. The returned group is not checked for null.
        /// </summary>
        public string createSelectedDeviceGroup(string sessionName, string[] deviceAndGroupIDs)
        {
            ISession session = Session.getSessionInstance(sessionName);
            IGUIDeviceGroup group = DeviceManager.getInstance().createSelectedDeviceGroup(deviceAndGroupIDs, session.Name);

            return group.ID;
        }

        /// <summary>
        /// Collects the IDs of the device's top-level properties and of sub-properties at every
        /// depth that accept the attachable. Traverse starts from the direct sub-properties and
        /// follows SubProperties downward. The HashSet removes duplicate IDs, and an unknown device
        /// gives an empty set.
        /// </summary>
        public HashSet<string> canAttachToDevice(AttachableMetadata data, string deviceID)
        {
            IDevice device = DeviceManager.getInstance().GetDeviceByID(deviceID);
            if (device != null)
            {
                return Enumerable.Concat(
                    device.Properties.Where(c => AttachableManager.getInstance().canAttachTo(data, c)).Select(c => c.ID),
                    device.Properties.SelectMany(c => c.SubProperties).Traverse(c => c.SubProperties).Where(
                        c => AttachableManager.getInstance().canAttachTo(data, c)).Select(c => c.ID)).ToHashSet();
            }

            return new HashSet<string>();
        }

        /// <summary>
        /// Same as canAttachToDevice, but runs over the group's PropertiesUnion.
        /// </summary>
        public HashSet<string> canAttachToGroup(AttachableMetadata data, string groupID)
        {
            IDeviceGroup group = DeviceManager.getInstance().GetDeviceGroupByID(groupID);
            if (group != null)
            {
                return Enumerable.Concat(
                    group.PropertiesUnion.Where(c => AttachableManager.getInstance().canAttachTo(data, c)).Select(c => c.ID),
                    group.PropertiesUnion.SelectMany(c => c.SubProperties).Traverse(c => c.SubProperties).Where(
                        c => AttachableManager.getInstance().canAttachTo(data, c)).Select(c => c.ID)).ToHashSet();
            }

            return new HashSet<string>();
        }

        /// <summary>
        /// propID may name a property or a sub-property. It is tried as a property first, and false
        /// is returned when it is neither.
        /// </summary>
        public bool canAttachToProperty(AttachableMetadata data, string groupID, string propID)
        {
            IDeviceProperty prop = DeviceManager.getInstance().GetDevicePropertyFromGroup(groupID, propID);
            if (prop != null) return AttachableManager.getInstance().canAttachTo(data, prop);

            IDeviceSubProperty subProp = DeviceManager.getInstance().GetDeviceSubPropertyFromGroup(groupID, propID);
            if (subProp != null) return AttachableManager.getInstance().canAttachTo(data, subProp);

            return false;
        }

        /// <summary>
        /// The attachable preset commands forward directly to AttachableManager without checks of
        /// their own.
        /// </summary>
        public void saveAttachablePreset(AttachableParameterBag bag) {
            AttachableManager.getInstance().saveAttachablePreset(bag);
        }

        public AttachableParameterBag getAttachablePreset(string id) {
            return AttachableManager.getInstance().getAttachablePreset(id);
        }

        public void replaceAttachablePreset(string id, AttachableParameterBag bag) {
            AttachableManager.getInstance().replaceAttachablePreset(id, bag);
        }

        public bool deleteAttachablePreset(string id) {
            return AttachableManager.getInstance().deleteAttachablePreset(id);
        }

        public void setAttachablePresetName(string id, string name) {
            AttachableManager.getInstance().setAttachablePresetName(id, name);
        }

        public IGUIPropertyAttachable getAttachablePrototype(string id) {
            return AttachableManager.getInstance().getAttachablePrototype(id);
        }
        
        /// <summary>
        /// Unlike canAttachToDevice, only top-level properties are tested; sub-properties are not
        /// considered. An unknown preset or device gives an empty set.
        /// </summary>
        public HashSet<string> canAttachPresetToDevice(string presetId, string deviceID, EPresetType type)
        {
            IPreset preset = PresetManager.getInstance().GetPresetByID(presetId);
            if (preset != null)
            {
                IDevice device = DeviceManager.getInstance().GetDeviceByID(deviceID);
                if (device != null)
                {
                    return device.Properties.Where(prop => canAttachTo(preset, device, prop, type)).Select(c => c.ID).ToHashSet();
                }
            }

            return new HashSet<string>();
        }

        /// <summary>
        /// The group variant tests PropertiesUnion through the group overload of canAttachTo, which
        /// can fall back to single devices.
        /// </summary>
        public HashSet<string> canAttachPresetToGroup(string presetId, string groupID, EPresetType type)
        {
            IPreset preset = PresetManager.getInstance().GetPresetByID(presetId);
            if (preset != null)
            {
                IDeviceGroup group = DeviceManager.getInstance().GetDeviceGroupByID(groupID);
                if (group != null)
                {
                    return group.PropertiesUnion.Where(prop => canAttachTo(preset, group, prop, type)).Select(c => c.ID).ToHashSet();
                }
            }

            return new HashSet<string>();
        }

        /// <summary>
        /// All three of preset, property and group must resolve; otherwise the answer is false.
        /// </summary>
        public bool canAttachPresetToProperty(string presetId, string groupID, string propID, EPresetType type)
        {
            IPreset preset = PresetManager.getInstance().GetPresetByID(presetId);
            IDeviceProperty prop = DeviceManager.getInstance().GetDevicePropertyFromGroup(groupID, propID);
            IDeviceGroup group = DeviceManager.getInstance().GetDeviceGroupByID(groupID);

            if (preset != null && group != null && prop != null)
                return canAttachTo(preset, group, prop, type);

            return false;
        }

        /// <summary>
        /// Global presets match when the property appears anywhere in the preset. Device presets
        /// match when the preset has an entry for this group and property, or when any member
        /// device matches on its own. Any other type gives false. Example: a preset that stores
        /// Dimmer only for D1 still matches group {D1, D2} through D1.
        /// </summary>
        private bool canAttachTo(IPreset p, IDeviceGroup g, IDeviceProperty prop, EPresetType type)
        {
            if (type == EPresetType.Global)
                return p.ContainsProperty(prop).Any();
            else if (type == EPresetType.Device)
            {
                if (p.ContainsGroupAndProperty(g, prop).Any()) return true;
                else return g.Devices.Any(d => canAttachTo(p, d, prop, type));
            }

            return false;
        }

        /// <summary>
        /// Device type checks the pair of device and property; Global checks the property alone;
        /// any other type gives false.
        /// </summary>
        private bool canAttachTo(IPreset p, IDevice d, IDeviceProperty prop, EPresetType type)
        {
            switch (type)
            {
                case EPresetType.Device:
                    return p.ContainsDeviceAndProperty(d, prop).Any();
                case EPresetType.Global:
                    return p.ContainsProperty(prop).Any();
            }
            return false;
        }

        /// <summary>
        /// The scene is built from the preset's entries and tagged with a PresetContentSource, with
        /// the same output-mode rule as editSceneInProgrammer. Unlike that command, it does not
        /// change the device selection.
        /// </summary>
        public void editPresetInProgrammer(string sessionName, string presetId, bool blind)
        {
            ISession session = Session.getSessionInstance(sessionName);
            IPreset preset = PresetManager.getInstance().GetPresetByID(presetId);

            if (preset != null)
            {
                IScene scene = preset.CreateSceneFromEntryContainer();
                session.SessionProgrammer.SetEditScene(scene, blind
                        ? EOutputMode.BLINDED
                        : session.SessionProgrammer.OutputMode == EOutputMode.BLINDED ? EOutputMode.ACTIVE : session.SessionProgrammer.OutputMode,
                    new PresetContentSource(presetId));
            }
        }

        /// <summary>
        /// Stores the filtered programmer content as a new preset. Returns null when the preset
        /// manager returns no preset.
        /// </summary>
        public string addProgrammerPreset(string sessionName, ProgrammerFilterPredicate predicate)
        {
            ISession session = Session.getSessionInstance(sessionName);
            IScene programmerScene = session.SessionProgrammer.getProgrammerScene();
            programmerScene = programmerScene.copy(predicate);

            IPreset preset = PresetManager.getInstance().AddPresetFromEntryContainer(programmerScene);

            return preset?.ID;
        }

        public bool? deletePreset(string presetId)
        {
            IPreset preset = PresetManager.getInstance().GetPresetByID(presetId);
            if (preset != null)
            {
                return PresetManager.getInstance().RemovePreset(preset);
            }

            return null;
        }

        /// <summary>
        /// The copy is made with the flag true, and its ID is returned without a null check.
        /// </summary>
        public string copyPreset(string presetId)
        {
            IPreset preset = PresetManager.getInstance().GetPresetByID(presetId);
            if (preset != null)
            {
                IPreset newPreset = PresetManager.getInstance().AddPresetFromEntryContainer(preset, true);
                return newPreset.ID;
            }

            return null;
        }

        /// <summary>
        /// Merge, append, subtract and replace on presets share one shape: the filtered programmer
        /// is applied to the preset, and an unknown preset ID makes the command do nothing.
        /// </summary>
        public void mergePresetWithProgrammer(string sessionName, string presetId, ProgrammerFilterPredicate predicate)
        {
            ISession session = Session.getSessionInstance(sessionName);
            IScene programmerScene = session.SessionProgrammer.getProgrammerScene();
            IPreset oldPreset = PresetManager.getInstance().GetPresetByID(presetId);

            if (oldPreset != null)
            {
                IScene newScene = programmerScene.copy(predicate);
                oldPreset.Merge(newScene);
            }
        }

        public void appendPresetWithProgrammer(string sessionName, string presetId, ProgrammerFilterPredicate predicate)
        {
            ISession session = Session.getSessionInstance(sessionName);
            IScene programmerScene = session.SessionProgrammer.getProgrammerScene();
            IPreset oldPreset = PresetManager.getInstance().GetPresetByID(presetId);

            if (oldPreset != null)
            {
                IScene newScene = programmerScene.copy(predicate);
                oldPreset.Append(newScene);
            }
        }

        /// <summary>
        /// Returns the dependencies a subtract would affect, without changing the preset. The full
        /// dependency metadata is trimmed down to the preset-entry scene entries that point at
        /// entries the subtract would remove. Example: if subtracting removes preset entry E2,
        /// scene entry S2 with PresetEntryID E2 is kept and S1 pointing at E1 is filtered out.
        /// </summary>
        public DependencyMetadata previewSubtractPresetWithProgrammer(string sessionName, string presetId, ProgrammerFilterPredicate predicate)
        {
            ISession session = Session.getSessionInstance(sessionName);
            IScene programmerScene = session.SessionProgrammer.getProgrammerScene(false);
            IPreset oldPreset = PresetManager.getInstance().GetPresetByID(presetId);

            if (oldPreset != null)
            {
                IScene newScene = programmerScene.copy(predicate);
                oldPreset.PreviewSubtract(
                    newScene,
                    out IEnumerable<ISceneEntry> removedObjects,
                    out IEnumerable<Pair<ISceneEntry, string[]>> modifiedObjects);

                IEnumerable<ISceneEntry> dependendObjects = DependencyManager.getInstance().GetDependendObjects<ISceneEntry, IPreset>(oldPreset);
                // Lookup set of removed preset entry IDs, matched against each dependent's
                // PresetEntryID below.
                HashSet<string> presetEntryIDs = removedObjects.Select(c => c.ID).ToHashSet();
                HashSet<string> ids = dependendObjects.OfType<PresetEntry>().Where(c => presetEntryIDs.Contains(c.PresetEntryID)).Select(c => c.ID).ToHashSet();

                DependencyMetadata result = DependencyManager.getInstance().GetDependencies(oldPreset);
                DependencyTools.FilterDependencyObjects(result, ids);

                return result;
            }

            return null;
        }

        public void subtractPresetWithProgrammer(string sessionName, string presetId, ProgrammerFilterPredicate predicate)
        {
            ISession session = Session.getSessionInstance(sessionName);
            IScene programmerScene = session.SessionProgrammer.getProgrammerScene(false);
            IPreset oldPreset = PresetManager.getInstance().GetPresetByID(presetId);

            if (oldPreset != null)
            {
                IScene newScene = programmerScene.copy(predicate);
                oldPreset.Subtract(newScene);
            }
        }

        /// <summary>
        /// Preview for replace. It asks PreviewReplace for added, removed and merged entries and
        /// builds the filter in the same way as the subtract preview.
        /// </summary>
        public DependencyMetadata previewReplacePresetWithProgrammer(string sessionName, string presetId, ProgrammerFilterPredicate predicate)
        {
            ISession session = Session.getSessionInstance(sessionName);
            IScene programmerScene = session.SessionProgrammer.getProgrammerScene(false);
            IPreset oldPreset = PresetManager.getInstance().GetPresetByID(presetId);

            if (oldPreset != null)
            {
                IScene newScene = programmerScene.copy(predicate);
                oldPreset.PreviewReplace(
                    newScene,
                    out IEnumerable<ISceneEntry> addedObjects,
                    out IEnumerable<ISceneEntry> removedObjects,
                    out IEnumerable<ISceneEntry> mergedObjects);

                var dependendObjects = DependencyManager.getInstance().GetDependendObjects<ISceneEntry, IPreset>(oldPreset);
                // As in the subtract preview, only dependents of removed entries count.
                var presetEntryIDs = removedObjects.Select(c => c.ID).ToHashSet();
                var ids = dependendObjects.OfType<PresetEntry>().Where(c => presetEntryIDs.Contains(c.PresetEntryID)).Select(c => c.ID).ToHashSet();

                var result = DependencyManager.getInstance().GetDependencies(oldPreset);
                DependencyTools.FilterDependencyObjects(result, ids);

                return result;
            }

            return null;
        }

        public void replacePresetWithProgrammer(string sessionName, string presetId, ProgrammerFilterPredicate predicate)
        {
            ISession session = Session.getSessionInstance(sessionName);
            IScene programmerScene = session.SessionProgrammer.getProgrammerScene();
            IPreset oldPreset = PresetManager.getInstance().GetPresetByID(presetId);

            if (oldPreset != null)
            {
                IScene newScene = programmerScene.copy(predicate);
                oldPreset.Replace(newScene);
            }
        }

        /// <summary>
        /// Applies the preset to one device by creating a selected group that holds only that
        /// device.
        /// </summary>
        public void invokePresetOnDevice(string sessionName, string presetID, string deviceID, EPresetType type)
        {
            IDevice device = DeviceManager.getInstance().GetDeviceByID(deviceID);
            if (device != null)
            {
                IDeviceGroup group = DeviceManager.getInstance().createSelectedDeviceGroup(new [] {device.ID}, sessionName, false);
                invokePreset(sessionName, presetID, group.ID, type);
            }
        }

        public void invokePresetOnGroup(string sessionName, string presetID, string groupID, EPresetType type)
        {
            invokePreset(sessionName, presetID, groupID, type);
        }

        /// <summary>
        /// A group is needed except for Programmer-type presets, which are invoked with a null
        /// group. A null groupID is not looked up at all.
        /// </summary>
        public void invokePreset(string sessionName, string presetID, string groupID, EPresetType type)
        {
            IPreset preset = PresetManager.getInstance().GetPresetByID(presetID);
            IDeviceGroup group = groupID != null ? DeviceManager.getInstance().GetDeviceGroupByID(groupID) : null;

            if (preset != null && (group != null || type == EPresetType.Programmer))
            {
                ISession session = Session.getSessionInstance(sessionName);
                session.SessionProgrammer.invokePreset(preset, group, type);
            }
        }

        /// <summary>
        /// Same device-to-group property mapping as setProgrammerAttachableToDevice; Single throws
        /// unless exactly one device property has propID.
        /// </summary>
        public void invokePresetEntryOnDevice(string sessionName, string presetID, string deviceID, string propID, EPresetType type)
        {
            IDevice device = DeviceManager.getInstance().GetDeviceByID(deviceID);
            if (device != null)
            {
                IGUIDeviceProperty prop = device.GUIProperties.Single(c => c.ID.Equals(propID));
                IDeviceGroup group = DeviceManager.getInstance().createSelectedDeviceGroup(new [] {device.ID}, sessionName, false);
                string propertyID = group.GUIProperties.Single(c => c.Equals(prop)).ID;
                invokePresetEntry(sessionName, presetID, group.ID, propertyID, type);
            }
        }

        public void invokePresetEntryOnGroup(string sessionName, string presetID, string groupID, string propID, EPresetType type)
        {
            invokePresetEntry(sessionName, presetID, groupID, propID, type);
        }

        /// <summary>
        /// Invokes only the preset's content for the one property. Preset, property and group must
        /// all resolve.
        /// </summary>
        public void invokePresetEntry(string sessionName, string presetID, string groupID, string propID, EPresetType type)
        {
            IPreset preset = PresetManager.getInstance().GetPresetByID(presetID);
            IDeviceProperty prop = DeviceManager.getInstance().GetDevicePropertyFromGroup(groupID, propID);
            IDeviceGroup group = DeviceManager.getInstance().GetDeviceGroupByID(groupID);

            if (preset != null && group != null && prop != null)
            {
                ISession session = Session.getSessionInstance(sessionName);
                session.SessionProgrammer.invokePreset(preset, group, prop, type);
            }
        }

        /// <summary>
        /// Tri-state result: null for an unknown device, otherwise removeDevice's result.
        /// </summary>
        public bool? deleteDevice(string deviceID)
        {
            IDevice device = DeviceManager.getInstance().GetDeviceByID(deviceID);
            if (device != null)
            {
                return DeviceManager.getInstance().removeDevice(device);
            }

            return null;
        }

        /// <summary>
        /// The sub-device is found through its parent, so an unknown parent or a child not under
        /// that parent gives null.
        /// </summary>
        public bool? deleteSubDevice(string subDeviceID, string parentDeviceID)
        {
            IDevice device = DeviceManager.getInstance().GetDeviceByID(parentDeviceID);
            if (device != null)
            {
                IDevice child = device.GetSubDevice(subDeviceID);
                if (child != null)
                {
                    return DeviceManager.getInstance().removeDevice(child);
                }
            }

            return null;
        }

        [Timeout(30000)]
        public string createDevice(DeviceMetadata m)
        {
            IDevice dev = DeviceManager.getInstance().createNewDevice(m);

            if (dev != null)
                return dev.ID;

            return null;
        }

        /// <summary>
        /// The device is created with the parent and then attached with AddSubDeviceToDevice.
        /// Returns null when the parent is unknown or creation fails.
        /// </summary>
        [Timeout(30000)]
        public string createSubDevice(DeviceMetadata m, string toDevice)
        {
            IDevice parent = DeviceManager.getInstance().GetDeviceByID(toDevice);
            if (parent == null) return null;

            IDevice dev = DeviceManager.getInstance().createNewDevice(m, parent);
            if (dev == null) return null;

            DeviceManager.getInstance().AddSubDeviceToDevice(dev, parent);

            return dev.ID;
        }

	    /// <summary>
	    /// False when either device is unknown, otherwise the manager's ReplaceDevice result.
	    /// </summary>
	    public bool replaceDevice(string deviceID, string replacementID)
	    {
            IDevice device = DeviceManager.getInstance().GetDeviceByID(deviceID);
            IDevice replacement = DeviceManager.getInstance().GetDeviceByID(replacementID);
            if (device != null && replacement != null)
            {
                return DeviceManager.getInstance().ReplaceDevice(device, replacement);
            }

            return false;
	    }

        public bool? deleteDeviceGroup(string groupID)
        {
            IDeviceGroup group = DeviceManager.getInstance().GetDeviceGroupByID(groupID);
            if (group != null) return DeviceManager.getInstance().removeDeviceGroup(group);

            return null;
        }

        public string createDeviceGroup()
        {
            IDeviceGroup group = DeviceManager.getInstance().createNewDeviceGroup();
            if (group != null)
                return group.ID;

            return null;
        }

        /// <summary>
        /// Same pattern as addScenelistToScenelistGroup: unknown device IDs are dropped, and a
        /// debug line per device is written only when addDevices reports success.
        /// </summary>
        public void addDeviceToDeviceGroup(string groupID, string[] deviceIDs)
        {
            IDeviceGroup group = DeviceManager.getInstance().GetDeviceGroupByID(groupID);
            List<IDevice> devices = deviceIDs.Select(c => DeviceManager.getInstance().GetDeviceByID(c)).NotNull().ToList();

            if (group != null && devices.Count > 0)
            {
                if (group.addDevices(devices))
                {
                    foreach (IDevice dev in devices)
                        log.Debug("Added Device {0} to Group {1}", dev.Name, group.Name);
                }
            }
        }

        /// <summary>
        /// Returns null when the group is unknown or no device resolves, otherwise true or false
        /// from removeDevices.
        /// </summary>
        public bool? deleteDeviceFromDeviceGroup(string groupID, string[] deviceIDs)
        {
            IDeviceGroup group = DeviceManager.getInstance().GetDeviceGroupByID(groupID);
            List<IDevice> devices = deviceIDs.Select(c => DeviceManager.getInstance().GetDeviceByID(c)).NotNull().ToList();

            if (group != null && devices.Count > 0)
            {
                if (group.removeDevices(devices))
                {
                    foreach (IDevice dev in devices)
                        log.Debug("Removed Device {0} from Group {1}", dev.Name, group.Name);

                    return true;
                }
                return false;
            }

            return null;
        }

        public void moveDeviceInDeviceGroup(string groupID, string deviceID, int destIndex)
        {
            IDeviceGroup group = DeviceManager.getInstance().GetDeviceGroupByID(groupID);
            if (group != null)
                group.moveDevice(deviceID, destIndex);
        }

        public void moveDevicesInDeviceGroup(string groupID, string[] deviceIDs)
        {
            IDeviceGroup group = DeviceManager.getInstance().GetDeviceGroupByID(groupID);
            if (group != null)
                group.moveDevices(deviceIDs);
        }

        /// <summary>
        /// The new group receives the source group's devices; the devices themselves are not
        /// duplicated here.
        /// </summary>
        public string copyDeviceGroup(string groupID)
        {
            IDeviceGroup group = DeviceManager.getInstance().GetDeviceGroupByID(groupID);
            if (group != null)
            {
                IDeviceGroup destGroup = DeviceManager.getInstance().createNewDeviceGroup();
                destGroup.addDevices(group.Devices);

                return destGroup.ID;
            }

            return null;
        }

        /// <summary>
        /// Runs a procedure once per device across the listed groups and devices. Null arrays count
        /// as empty, and unknown IDs are dropped. The HashSet keeps a device from running twice
        /// when it appears in several groups or is also listed directly. Example: G1 = {D1, D2}
        /// with deviceIDs [D2, D3] runs D1, D2 and D3 once each.
        /// </summary>
        public void executeProcedure(string[] groupIDs, string[] deviceIDs, ProcedureMetadata procedure, string name)
        {
            HashSet<string> devicedtargeted = new HashSet<string>();
            // One source object, named after the caller-supplied name, is shared by every
            // execution in this call.
            UISourceWrapper source = new UISourceWrapper(name);

            var devices = groupIDs.NullToEmpty()
                .Select(c => DeviceManager.getInstance().GetDeviceGroupByID(c))
                .NotNull()
                .SelectMany(c => c.Devices)                
                .Concat(deviceIDs.NullToEmpty()
                    .Select(c => DeviceManager.getInstance().GetDeviceByID(c))
                    .NotNull()
                );

            foreach (IDevice device in devices)
            {
                if(devicedtargeted.Add(device.ID))
                    device.executeProcedure(procedure, source, true);
            }
        }

        /// <summary>
        /// The affinity class is matched by the Name of its AffinityType with a case-sensitive
        /// Equals. An unknown type name is ignored, which also holds for resetAffinityList.
        /// </summary>
        public void moveAffinityObject(string typeName, string referenceObjectID, string objectID, int destPosition)
        {
            IAffinityClass affinityClass = AffinityManager.getInstance().AffinityClasses.FirstOrDefault(c => c.AffinityType.Name.Equals(typeName));
            if (affinityClass != null)
                affinityClass.moveObject(referenceObjectID, objectID, destPosition);
        }

        public void resetAffinityList(string typeName, string referenceObjectID)
        {
            IAffinityClass affinityClass = AffinityManager.getInstance().AffinityClasses.FirstOrDefault(c => c.AffinityType.Name.Equals(typeName));
            if (affinityClass != null)
                affinityClass.resetOrder(referenceObjectID);
        }

        public string createItemList(ItemListMetadata meta)
        {
            var list = ItemListManager.getInstance().createNewItemList(meta);
            return list.ID;
        }

        /// <summary>
        /// Returns null when the item list cannot be cloned.
        /// </summary>
        public string copyItemList(string itemListId)
        {
            var list = ItemListManager.getInstance().cloneItemList(itemListId);
            return list?.ID;
        }

        public bool deleteItemList(string itemListId)
        {
            return ItemListManager.getInstance().deleteItemList(itemListId);
        }

        [Timeout(60000)]
        public bool newProject(string sessionName)
        {
            return ProjectManager.getInstance().newProject(sessionName);
        }

        [Timeout(180000)]
        public bool loadProject(string sessionName, String tmpFile)
        {
            // The caller passes a file name from the TEMP resource area, which is turned into a
            // relative path before loading.
            var filename = FileDatasourceConstants.getRelativePath(EResourceType.TEMP, tmpFile, false);
            return ProjectManager.getInstance().loadProject(filename, sessionName);
        }

        [Timeout(60000)]
        public void closeProject(string sessionName)
        {
            ProjectManager.getInstance().closeProject(sessionName);
        }

        /// <summary>
        /// Saves to a new temp file and returns the name from getTempResourceFilename, not the
        /// relative path passed to saveProject. Returns null when saving fails.
        /// </summary>
        [Timeout(180000)]
        public string saveProject(string sessionName)
        {
            String filename = ResourceManager.getInstance().getTempResourceFilename();
            var filenameRelative = FileDatasourceConstants.getRelativePath(EResourceType.TEMP, filename, false);
            if (ProjectManager.getInstance().saveProject(filenameRelative, sessionName))
                return filename;
            
            return null;
        }
        
        public void setDMXChannel(int[] channels, int value, string uiSource)
        {
            // Only values 0 to 255 are accepted, so the byte cast below cannot wrap. For example
            // 256 or -1 are dropped. An empty or null channel array also does nothing.
            if (value < 0 || value > byte.MaxValue || channels == null || channels.Length==0)
                return;

            IDMXRegister register = DMXOutputUniverse.getInstance().getUiRegister(uiSource);
            if (register != null)
            {
                UISourceWrapper source = new UISourceWrapper(uiSource);
                // Processing is suspended while all channels are written and resumed in finally,
                // so an exception from setDMXValue does not leave the register suspended.
                register.SuspendProcessing();
                try
                {
                    foreach(int channel in channels)
                        register.setDMXValue(channel, (byte) value, source);
                }
                finally
                {
                    register.ResumeProcessing();
                }
            }
        }

        public void setDMXIn_2_OutMapping(List<DMXIn_2_OutMapping> mapping)
        {
            // A null mapping is stored as an empty one.
            DMXOutputUniverse.getInstance().In_2_Out_Mapping = mapping.NullToEmpty();
        }

        public bool processDependencySolutions(DependencyObject[] objects, string sourceObjectFQN)
        {
            // Always reports true; the result of processing is not checked here.
            DependencyManager.getInstance().ProcessDependencySolutions(sourceObjectFQN, objects);
            return true;
        }

        /// <summary>
        /// Intervals above 1 enable the manual beat provider if needed and set the interval; 1 or
        /// less disables it and leaves Interval unchanged. Example: 500 turns it on with Interval
        /// 500, and 0 turns it off.
        /// </summary>
        public void setBeatInterval(int interval)
        {
            if(interval > 1)
            {
                if(!ManualBeatProvider.getInstance().Enabled)
                    ManualBeatProvider.getInstance().Enabled = true;
                ManualBeatProvider.getInstance().Interval = interval;
            }
            else
            {
                ManualBeatProvider.getInstance().Enabled = false;
            }
        }

        public string createExecutor()
        {
            // The new executor's ID is returned without a null check.
            IExecutor exec = ExecutorManager.getInstance().createNewExecutor();
            return exec.ID;
        }

        public bool? deleteExecutor(string executorId)
        {
            var exec = ExecutorManager.getInstance().GetExecutorByID(executorId);
            if (exec != null)
                return ExecutorManager.getInstance().removeExecutor(exec);
            return null;
        }

        /// <summary>
        /// This and the executor commands that follow resolve the ID and forward a single call;
        /// unknown IDs are ignored.
        /// </summary>
        public void goExecutor(string executorId)
        {
            var exec = ExecutorManager.getInstance().GetExecutorByID(executorId);
            if (exec != null)
                exec.go();
        }

        public void stopExecutor(string executorId)
        {
            var exec = ExecutorManager.getInstance().GetExecutorByID(executorId);
            if (exec != null)
                exec.stop();
        }

        public void goBackExecutor(string executorId)
        {
            var exec = ExecutorManager.getInstance().GetExecutorByID(executorId);
            if (exec != null)
                exec.goBack();
        }

        /// <summary>
        /// The active flag passes through unchanged, so flash, swop, stomp and the button commands
        /// fire on both press (true) and release (false).
        /// </summary>
        public void flashExecutor(string executorId, bool active)
        {
            var exec = ExecutorManager.getInstance().GetExecutorByID(executorId);
            if (exec != null)
                exec.flash(active);
        }

        public void swopExecutor(string executorId, bool active)
        {
            var exec = ExecutorManager.getInstance().GetExecutorByID(executorId);
            if (exec != null)
                exec.swop(active);
        }

        public void stompExecutor(string executorId, bool active)
        {
            var exec = ExecutorManager.getInstance().GetExecutorByID(executorId);
            if (exec != null)
                exec.stomp(active);
        }

        public void button1Executor(string executorId, bool active)
        {
            var exec = ExecutorManager.getInstance().GetExecutorByID(executorId);
            if (exec != null)
                exec.button1(active);
        }

        public void button2Executor(string executorId, bool active)
        {
            var exec = ExecutorManager.getInstance().GetExecutorByID(executorId);
            if (exec != null)
                exec.button2(active);
        }

        public void button3Executor(string executorId, bool active)
        {
            var exec = ExecutorManager.getInstance().GetExecutorByID(executorId);
            if (exec != null)
                exec.button3(active);
        }

        public void button4Executor(string executorId, bool active)
        {
            var exec = ExecutorManager.getInstance().GetExecutorByID(executorId);
            if (exec != null)
                exec.button4(active);
        }

        public void goToExecutor(string executorId, int index)
        {
            var exec = ExecutorManager.getInstance().GetExecutorByID(executorId);
            if (exec != null)
                exec.goTo(index);
        }

        public void loadExecutor(string executorId, int index)
        {
            var exec = ExecutorManager.getInstance().GetExecutorByID(executorId);
            if (exec != null)
                exec.load(index);
        }

        public void pauseExecutor(string executorId)
        {
            var exec = ExecutorManager.getInstance().GetExecutorByID(executorId);
            if (exec != null)
                exec.pause();
        }

        public void pauseBackExecutor(string executorId)
        {
            var exec = ExecutorManager.getInstance().GetExecutorByID(executorId);
            if (exec != null)
                exec.pauseBack();
        }

        /// <summary>
        /// An executor without a scene list gets a new list before storing. A QuickCue executor
        /// that already has a list has it stopped and emptied, and index is forced to 0. Storing
        /// then goes through insertProgrammerSceneAt, so the preset branching described there
        /// applies here too.
        /// </summary>
        public void storeProgrammerExecutor(string sessionName, string executorId, int index, ProgrammerFilterPredicate predicate)
        {
            var exec = ExecutorManager.getInstance().GetExecutorByID(executorId);
            if (exec != null)
            {
                if (exec.SceneList == null)
                {
                    var newList = SceneListManager.getInstance().createNewSceneList();
                    exec.addSceneList(newList.ID);
                }
                else if (exec.ExecutorType == EExecutorType.QuickCue)
                {
                    exec.SceneList.stop();
                    exec.SceneList.removeAll();
                    index = 0;
                }

                insertProgrammerSceneAt(sessionName, exec.SceneList.ID, index, predicate);

                if (exec.ExecutorType == EExecutorType.QuickCue && exec.SceneList.Scenes.Any())
                {
                    // Index 0 holds the stored scene, because the list was emptied before the
                    // insert above. If the insert added nothing, the empty list is left alone.
                    var scene = exec.SceneList[0];
                    // The stored QuickCue scene gets a manual trigger with the value "1" and a
                    // zero fade before the list is played.
                    scene.GUITriggerValue = new TriggerValue("manual", "1");
                    scene.GUIFade = NumericFannedValue.FromInt(0);
                    exec.SceneList.play();
                }
            }
        }

        public void addSceneListExecutor(string executorID, string sceneListID)
        {
            var exec = ExecutorManager.getInstance().GetExecutorByID(executorID);
            if (exec != null)
            {
                exec.addSceneList(sceneListID);
            }
        }

        public void removeSceneListExecutor(string executorID, string sceneListID)
        {
            var exec = ExecutorManager.getInstance().GetExecutorByID(executorID);
            if (exec != null)
            {
                exec.removeSceneList();
            }
        }

        public bool? deleteExecutorPage(string pageId)
        {
            IExecutorPage page = ExecutorManager.getInstance().GetExecutorPageByID(pageId);
            if (page != null) return ExecutorManager.getInstance().removeExecutorPage(page);

            return null;
        }

        public string createExecutorPage()
        {
            IExecutorPage page = ExecutorManager.getInstance().createNewExecutorPage();
            return page.ID;
        }

        /// <summary>
        /// Overload that passes createInitialExecutorSet to the manager.
        /// </summary>
        public string createExecutorPage(bool createInitialExecutorSet)
        {
            IExecutorPage page = ExecutorManager.getInstance().createNewExecutorPage(createInitialExecutorSet);
            return page.ID;
        }

        public void createExecutorPageSet(string pageId)
        {
            IExecutorPage page = ExecutorManager.getInstance().GetExecutorPageByID(pageId);
            if (page != null)
                ExecutorManager.getInstance().createNewExecutorPageSet(page);
        }

        /// <summary>
        /// Unknown executor IDs are skipped one by one; nothing happens when the page is unknown or
        /// none resolve.
        /// </summary>
        public void addExecutorToExecutorPage(string pageId, string[] executorIds)
        {
            IExecutorManager manager = ExecutorManager.getInstance();
            IExecutorPage page = manager.GetExecutorPageByID(pageId);
            var execs = new List<IExecutor>();
            foreach (var execID in executorIds)
            {
                IExecutor exec = manager.GetExecutorByID(execID);
                if (exec != null)
                    execs.Add(exec);
            }

            if (page != null && execs.Count > 0)
                page.addExecutor(execs);
        }

        /// <summary>
        /// Returns null when the page is unknown or no executor ID resolves, otherwise
        /// removeExecutor's result.
        /// </summary>
        public bool? deleteExecutorFromExecutorPage(string pageId, string[] executorIds)
        {
            IExecutorManager manager = ExecutorManager.getInstance();
            IExecutorPage page = manager.GetExecutorPageByID(pageId);
            var execs = new List<IExecutor>();
            foreach (var execID in executorIds)
            {
                IExecutor exec = manager.GetExecutorByID(execID);
                if (exec != null)
                    execs.Add(exec);
            }

            if (page != null && execs.Count > 0)
                return page.removeExecutor(execs);

            return null;
        }

        public void moveExecutorInExecutorPage(string pageId, string executorId, int destIndex)
        {
            var page = ExecutorManager.getInstance().GetExecutorPageByID(pageId);
            if (page != null)
                page.moveExecutor(executorId, destIndex);
        }

        /// <summary>
        /// The new page receives the same executor objects as the source page.
        /// </summary>
        public string copyExecutorPage(string pageId)
        {
            IExecutorPage page = ExecutorManager.getInstance().GetExecutorPageByID(pageId);
            if (page != null)
            {
                IExecutorPage destPage = ExecutorManager.getInstance().createNewExecutorPage();
                destPage.addExecutor(page.Exectors);

                return destPage.ID;
            }

            return null;
        }

        public void setSelectedExecutorPage(string sessionName, string executorPageID)
        {
            IExecutorManager manager = ExecutorManager.getInstance();
            // Single throws unless exactly one executor page has this ID, so the ID must be known.
            manager.setSelectedExecutorPage(sessionName, manager.ExecutorPages.Single(ep => ep.ID == executorPageID), true);
        }

        public bool? deleteTimecode(string timecodeID)
        {
            var timecode = TimecodeManager.getInstance().GetTimecodeByID(timecodeID);
            if (timecode != null)
                return TimecodeManager.getInstance().removeTimecode(timecode);

            return null;
        }

        public void playTimecode(string timecodeID)
        {
            var timecode = TimecodeManager.getInstance().GetTimecodeByID(timecodeID);
            if (timecode != null)
                timecode.Play();
        }

        public void recordTimecode(string timecodeID)
        {
            var timecode = TimecodeManager.getInstance().GetTimecodeByID(timecodeID);
            if (timecode != null)
                timecode.Record();
        }

        public void stopTimecode(string timecodeID)
        {
            var timecode = TimecodeManager.getInstance().GetTimecodeByID(timecodeID);
            if (timecode != null)
                timecode.Stop();
        }

        public void clearTimecode(string timecodeID)
        {
            var timecode = TimecodeManager.getInstance().GetTimecodeByID(timecodeID);
            if (timecode != null)
                timecode.Clear();
        }

        /// <summary>
        /// Pausing a timecode is done through its Break method.
        /// </summary>
        public void pauseTimecode(string timecodeID)
        {
            var timecode = TimecodeManager.getInstance().GetTimecodeByID(timecodeID);
            if (timecode != null)
                timecode.Break();
        }

        public string createTimecode()
        {
            var timecode = TimecodeManager.getInstance().createNewTimecode();
            return timecode.ID;
        }

        public void moveTrackInTimecode(string timecodeId, string trackIds, int destIndex)
        {
            var timecode = TimecodeManager.getInstance().GetTimecodeByID(timecodeId);
            timecode?.moveTrack(trackIds, destIndex);
        }

        public string getTimecodeFromTrack(string trackId)
        {
            // Returns the ID of the timecode containing the track, or null when none does.
            // SingleOrDefault throws if the track ID appears in more than one timecode.
            return TimecodeManager.getInstance().Timecodes.SingleOrDefault(t => t.Tracks.Any(tr => tr.ID.Equals(trackId)))?.ID;
        }

        /// <summary>
        /// The new timecode is filled with the original's Tracks through addTrack; this method does
        /// not duplicate the tracks itself.
        /// </summary>
        public string copyTimecode(string timecodeId)
        {
            var timecode = TimecodeManager.getInstance().GetTimecodeByID(timecodeId);
            if (timecode != null)
            {
                ITimecode copy = TimecodeManager.getInstance().createNewTimecode();
                copy.addTrack(timecode.Tracks);
                return copy.ID;
            }
            return null;
        }

        public void setGrandMaster(double value)
        {
            // Exact double comparison: the fader is only assigned when the new value differs from
            // the current one.
            if (value != MasterManager.getInstance().FaderValue)
                MasterManager.getInstance().FaderValue = value;
        }

        public double getGrandMaster()
        {
            return MasterManager.getInstance().FaderValue;
        }

        public void executeSpecialMasterAction(string id, string function, bool value)
        {
            // Only the id "GRANDMASTER" is handled, matched case-sensitively, while the function
            // name is matched case-insensitively. Flash and stomp follow value (on while held),
            // while full and black act only on true. Example: "FLASH" with true sets Flash, and
            // "full" with false does nothing.
            if (id.Equals("GRANDMASTER"))
            {
                MasterManager master = MasterManager.getInstance();
                if (master != null)
                {
                    switch (function.ToLowerInvariant())
                    {
                        case "flash":
                            master.Flash = value;
                            break;
                        case "stomp":
                            master.Stomp = value;
                            break;
                        case "full":
                            if (value)
                                master.Full();
                            break;
                        case "black":
                            if (value)
                                master.Black();
                            break;
                    }
                }
            }
        }

        public void setGroupMasterValue(string groupId, double value)
        {
            MasterManager.getInstance().setDeviceGroupFaderValue(groupId, value);
        }

        public double getGroupMasterValue(string groupId)
        {
            return MasterManager.getInstance().getDeviceGroupFaderValue(groupId);
        }

        public void executeGroupMasterAction(string id, string function, bool value)
        {
            // The default KeyValuePair returned when no key matches has a null Value, which is
            // what makes the null check below work.
            var group = MasterManager.getInstance().GroupMaster.SingleOrDefault(m => string.Equals(m.Key, id)).Value;
            if (group == null)
            {
                // When no group master exists for this ID, its fader is set to 1 and the master is
                // looked up again, so a master that appears through that call can take the action.
                // Functions work as for the grand master.
                setGroupMasterValue(id, 1);
                group = MasterManager.getInstance().GroupMaster.SingleOrDefault(m => string.Equals(m.Key, id)).Value;
            }

            if (group != null)
            {
                switch (function.ToLowerInvariant())
                {
                    case "flash":
                        group.Flash = value;
                        break;
                    case "stomp":
                        group.Stomp = value;
                        break;
                    case "full":
                        if (value) group.Full();
                        break;
                    case "black":
                        if (value) group.Black();
                        break;
                }
            }
        }

        /// <summary>
        /// Each speed master is wrapped in a SpeedMasterMetadata before being returned.
        /// </summary>
        public ISpeedMaster[] getSpeedMasterIDCollection()
        {
            List<ISpeedMaster> list = new List<ISpeedMaster>();
            foreach (SpeedMaster s in MasterManager.getInstance().SpeedMaster)
                list.Add(new SpeedMasterMetadata(s));

            return list.ToArray();
        }

        public void setSpeedMasterValue(string id, double value)
        {
            // getSpeedMaster(id) must resolve, since its MasterSpeed is read without a check. Like
            // the grand master, the value is only written when it differs.
            if (value != MasterManager.getInstance().getSpeedMaster(id).MasterSpeed)
                MasterManager.getInstance().setSpeedMasterValue(id, value);
        }

        public ISpeedMaster getSpeedMaster(string id)
        {
            // Single throws unless exactly one speed master has this ID.
            return new SpeedMasterMetadata(MasterManager.getInstance().SpeedMaster.Single(m => string.Equals(m.ID, id)));
        }

        public void executeSpeedMasterAction(string id, string function, bool value)
        {
            // Single throws for an unknown ID before the switch is reached. The learn, sync,
            // double and half functions act only on true.
            SpeedMaster master = MasterManager.getInstance().SpeedMaster.Single(m => string.Equals(m.ID, id));
            if (master != null)
            {
                switch (function.ToLowerInvariant())
                {
                    case "learn":
                        if (value) master.Learn();
                        break;
                    case "sync":
                        if (value) master.Sync();
                        break;
                    case "double":
                        if (value) master.DoubleTimes();
                        break;
                    case "half":
                        if (value) master.HalfTimes();
                        break;
                }
            }
        }

        public IParameterMaster[] getParameterMasterIDCollection()
        {
            List<IParameterMaster> list = new List<IParameterMaster>();
            foreach (ParameterMaster p in MasterManager.getInstance().ParameterMaster)
                list.Add(new ParameterMasterMetadata(p));

            return list.ToArray();
        }

        public void setParameterMasterValue(string id, double value)
        {
            // Same write-only-on-change rule as setSpeedMasterValue; the ID must resolve.
            if (value != MasterManager.getInstance().getParameterMaster(id).Value)
                MasterManager.getInstance().setParameterMasterValue(id, value);
        }

        public IParameterMaster getParameterMaster(string id)
        {
            return new ParameterMasterMetadata(MasterManager.getInstance().ParameterMaster.Single(m => string.Equals(m.ID, id)));
        }

        /// <summary>
        /// Only double and half are handled, case-insensitively and only on true.
        /// </summary>
        public void executeParameterMasterAction(string id, string function, bool value)
        {
            ParameterMaster master = MasterManager.getInstance().ParameterMaster.Single(m => string.Equals(m.ID, id));
            if (master != null)
            {
                switch (function.ToLowerInvariant())
                {
                    case "double":
                        if (value) master.DoubleTimes();
                        break;
                    case "half":
                        if (value) master.HalfTimes();
                        break;
                }
            }
        }
        
        public int getEffectCardinality(AttachableMetadata meta)
        {
            // Creates a throwaway instance only to read its Cardinality; metadata that does not
            // produce an effect gives 0.
            IPropertyValueEffect testEffect = AttachableManager.getInstance().createNewInstance(meta) as IPropertyValueEffect;
            if (testEffect != null)
                return testEffect.Cardinality;

            return 0;
        }


        /// <summary>
        /// Renders a preview of an effect described by metadata. A new instance is created, preset
        /// parameters are applied when the metadata is a preset, frequency, amplitude and phase are
        /// set to 1, 1 and 0, and GetPictureData(steps) is wrapped as one EffectGraph with
        /// timestamp 0.
        /// </summary>
        public Object getEffectGraph(AttachableMetadata meta, int steps, AttachableParameterBag parameterBag)
        {
            IPropertyValueEffect testEffect = AttachableManager.getInstance().createNewInstance(meta) as IPropertyValueEffect;
            if (testEffect == null)
                return null;

            if (meta is AttachablePresetMetadata)
            {
                // An explicit parameter bag takes priority; otherwise the saved preset with
                // SavedID is loaded.
                AttachableParameterBag bag = parameterBag ?? AttachableManager.getInstance().getAttachablePreset((meta as AttachablePresetMetadata).SavedID);
                if (bag != null)
                {
                    try
                    {
                        // The loop sits inside the try, so the first parameter that throws stops
                        // the loop, and the parameters after it are not applied. The effect is
                        // still drawn with those already set.
                        for (int j = 0; j < bag.Parameters.Count; ++j)
                        {
                            // set all parameter values into the effect
                            string propName = bag.Parameters[j];
                            object fannedvalue = bag.GetParameter(propName);
                            if (FannedValueManager.getInstance().canConvertToValueInstance(fannedvalue))
                            {
                                IFannedValue val = FannedValueManager.getInstance().convertToValueInstance(fannedvalue);
                                // A fanned value is reduced to a single value by taking the first
                                // of getFannedValues(1), since the preview draws only one
                                // instance.
                                fannedvalue = val.getFannedValues(1)[0];
                            }
                            testEffect.setPresetParameter(propName, fannedvalue);
                        }
                    }
                    catch (Exception ex)
                    {
                        log.Warn("These Parameter raise a Exception: {0}", ex, ex.Message);
                    }
                }
            }

            // The is-checks run in this order and only the first matching branch applies.
            // Frequency-based effects also get Frequency 1, and 2D effects set both axes.
            if (testEffect is AbstractFrequentFunctionEffect)
            {
                AbstractFrequentFunctionEffect effect = testEffect as AbstractFrequentFunctionEffect;
                effect.Frequency = 1;
                effect.Amplitude = 1;
                effect.Phase = 0;
            }
            else if (testEffect is AbstractFunctionEffect)
            {
                AbstractFunctionEffect effect = testEffect as AbstractFunctionEffect;
                effect.Amplitude = 1;
                effect.Phase = 0;
            }
            else if (testEffect is Abstract2DFrequentFunctionEffect)
            {
                Abstract2DFrequentFunctionEffect effect = testEffect as Abstract2DFrequentFunctionEffect;
                effect.PhaseX = effect.PhaseY = 0;
                effect.AmplitudeX = effect.AmplitudeY = 1;
            }

            double[,] picture = testEffect.GetPictureData(steps);

            return new EffectGraphData(testEffect.Name, testEffect.ID, testEffect.Cardinality, testEffect.PeriodicTime,
                new EffectGraph[]
                {
                        new EffectGraph(0,0,picture)
                });
        }

        /// <summary>
        /// Renders the effect currently on a programmer property. Null is returned for zero steps,
        /// an empty name or ID, or an unknown session.
        /// </summary>
        public Object getEffectGraphFromProgrammer(int steps, string sessionName, string groupID, string propID,
            string effectID)
        {
            if (steps == 0 || string.IsNullOrEmpty(sessionName) || string.IsNullOrEmpty(groupID) ||
                string.IsNullOrEmpty(propID))
            {
                return null;
            }

            ISession session = Session.getSessionInstance(sessionName);
            if (session == null)
                return null;

            IPropertyValueEffect effect =
                EffectManager.getInstance().GetEffectByID(session, groupID, propID, effectID);
                
            if (effect == null)
            {
                // An ID that names a filter instead of an effect returns null quietly, without the
                // warning below.
                if (FilterManager.getInstance().GetFilterByID(session, groupID, propID, effectID) != null)
                    return null;
            }

            if (effect == null)
            {
                // The warning is only written when a specific effect ID was asked for and not
                // found.
                if (!string.IsNullOrEmpty(effectID))
                {
                    log.Warn(string.Format(
                        "The Effect with ID: {2} of Property: {1} in GroupOrDevice: {0} can't be found", groupID,
                        propID, effectID));
                }

                return null;
            }

            // The effect's frequency, amplitude and phase are set to 1, 1 and 0 before rendering,
            // in the same order of checks as getEffectGraph.
            if (effect is AbstractFrequentFunctionEffect)
            {
                AbstractFrequentFunctionEffect er = effect as AbstractFrequentFunctionEffect;
                er.Frequency = 1;
                er.Amplitude = 1;
                er.Phase = 0;
            }
            else if (effect is AbstractFunctionEffect)
            {
                AbstractFunctionEffect er = effect as AbstractFunctionEffect;
                er.Amplitude = 1;
                er.Phase = 0;
            }
            else if (effect is Abstract2DFrequentFunctionEffect)
            {
                Abstract2DFrequentFunctionEffect er = effect as Abstract2DFrequentFunctionEffect;
                er.PhaseX = er.PhaseY = 0;
                er.AmplitudeX = er.AmplitudeY = 1;
            }

            double[,] picture = effect.GetPictureData(steps);

            // Effects whose amplitude can go negative are rescaled from -1..1 to 0..1 by v / 2 +
            // 0.5, for example -1 to 0, 0 to 0.5 and 1 to 1.
            if ((effect as AbstractFrequentFunctionEffect)?.AmplitudeCanNegative == true)
            {
                for (int i = 0; i < picture.GetLength(0); ++i)
                {
                    for (int j = 0; j < picture.GetLength(1); ++j)
                    {
                        picture[i, j] = (picture[i, j] / 2) + 0.5;
                    }
                }
            }

                    // Unlike getEffectGraph, the graph carries the effect's timestamp in
                    // milliseconds.
                    return new EffectGraphData(effect.Name, effect.ID, (effect as AbstractEffect).Cardinality, (effect as AbstractEffect).PeriodicTime,
                new EffectGraph[]
                {
                    new EffectGraph(0,effect.Timestamp.TimestampMilliseconds,picture)
                });
        }

        /// <summary>
        /// Returns the latest output vector of each fanned child of one programmer effect, or null
        /// when nothing is found.
        /// </summary>
        public Object getEffectVectorsFromProgrammer(string sessionName, string groupID, string propID, string effectID)
        {
            if (string.IsNullOrEmpty(sessionName) || string.IsNullOrEmpty(groupID) || string.IsNullOrEmpty(propID))
                return null;

            ISession session = Session.getSessionInstance(sessionName);
            if (session == null)
                return null;

            IPropertyValue programmerValue = session.SessionProgrammer.getPropertyValue(groupID, propID);
            // propID may name a sub-property. In that case the value is read from its root
            // property.
            if (programmerValue == null)
            {
                IDeviceSubProperty subProperty = DeviceManager.getInstance().GetDeviceSubPropertyFromGroup(groupID, propID);
                if (subProperty != null)
                    programmerValue = session.SessionProgrammer.getPropertyValue(groupID, subProperty.RootDeviceProperty.ID);
            }

            if (programmerValue == null || programmerValue.ValueFilter.Empty())
                return null;

            IEnumerable<IGUIPropertyValueEffect> effect = null;
            if (string.IsNullOrEmpty(effectID))
            {
                // Without an effect ID, the first effect found in the value's filter adapters is
                // used; with an ID, the first effect with that ID.
                var lastEffect =
                        programmerValue.ValueFilter.OfType<IPropertyValueFilterAdapter>()
                            .SelectMany(c => c)
                            .OfType<IPropertyValueEffect>().FirstOrDefault();

                if (lastEffect is AbstractEffect)
                {
                    effect = (lastEffect as AbstractEffect).FannedChildren;
                }
            }
            else
            {
                var lastEffect =
                    programmerValue.ValueFilter.OfType<IPropertyValueFilterAdapter>()
                        .SelectMany(c => c)
                        .OfType<IPropertyValueEffect>().FirstOrDefault(c => c.ID.Equals(effectID));

                if (lastEffect is AbstractEffect)
                {
                    effect = (lastEffect as AbstractEffect).FannedChildren;
                }
            }

            List<EffectVector> result = new List<EffectVector>();

            // Only children implementing ILastEffectVector with a non-null vector are returned,
            // and a missing effect gives an empty loop through NullToEmpty.
            foreach (var child in effect.NullToEmpty().OfType<ILastEffectVector>())
            {
                EffectVector v = child.LastEffectVector;
                if (v == null) continue;

                if (child is AbstractFrequentFunctionEffect)
                {
                    if ((child as AbstractFrequentFunctionEffect).AmplitudeCanNegative)
                    {
                        // Only the first vector component is rescaled with v / 2 + 0.5, for
                        // example -0.5 to 0.25, and a new EffectVector replaces the child's one
                        // instead of changing it.
                        v = new EffectVector(v.Time, v.PeriodTime, v.Frequency, v.Phase, new double[] { ((v.Vector[0] / 2) + 0.5) });
                    }
                }

                result.Add(v);
            }

            // An empty result is returned as null, not as an empty array.
            return result.Count == 0 ? null : result.ToArray();
        }

        public void playAudioRescource(string name)
        {
            AudioManager.getInstance().Play(name);
        }

        public void stopAudioRescource(string name)
        {
            AudioManager.getInstance().Stop(name);
        }

        public string CreateBank()
        {
            var bank = InputManager.getInstance().CreateNewBank();
            return bank.ID;
        }

        public bool DeleteBank(string id)
        {
            // Banks are found among the registered banks by exact ID; an unknown ID returns false.
            var toRemove = InputManager.getInstance().RegisteredBanks.OfType<IBank>().FirstOrDefault(c => c.ID == id);
            if (toRemove != null)
                return InputManager.getInstance().RemoveBank(toRemove);
            return false;
        }

        public GraphNodePortID? CreateInput(string sourceOrElementId, string graphId)
        {
            var graph = InputManager.getInstance().GetGraph(graphId);
            if (graph == null)
                return null;

            // A graph gets at most one input node per source ID, so a second request returns null.
            // Exceptions from node creation also give null.
            if (graph.Nodes.OfType<InputNode>().Any(c => c.LastSourceID == sourceOrElementId))
                return null;

            try
            {
                return InputManager.getInstance().CreateInputNode(graphId, sourceOrElementId);
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Rebinds an existing input node to another registered source and keeps the node's ID.
        /// Returns null if the graph, node or source is unknown.
        /// </summary>
        public GraphNodeID? ReplaceInput(string sourceId, GraphNodeID toReplace, string graphId)
        {
            var graph = InputManager.getInstance().GetGraph(graphId);
            if (graph == null)
                return null;

            var node = graph.Nodes.OfType<InputNode>().FirstOrDefault(c => Equals(c.ID, toReplace));
            if (node == null)
                return null;

            var source = InputManager.getInstance().RegisteredSources.FirstOrDefault(c => c.ID == sourceId);
            if (source == null)
                return null;

            node.Source = source;
            return node.ID;
        }

        /// <summary>
        /// Output counterpart of ReplaceInput, with the node bound to a registered sink.
        /// </summary>
        public GraphNodeID? ReplaceOutput(string sinkId, GraphNodeID toReplace, string graphId)
        {
            var graph = InputManager.getInstance().GetGraph(graphId);
            if (graph == null)
                return null;

            var node = graph.Nodes.OfType<OutputNode>().FirstOrDefault(c => Equals(c.ID, toReplace));
            if (node == null)
                return null;

            var sink = InputManager.getInstance().RegisteredSinks.FirstOrDefault(c => c.ID == sinkId);
            if (sink == null)
                return null;

            node.Sink = sink;
            return node.ID;
        }

        public GraphNodePortID? CreateOutput(string sinkOrElementId, string graphId)
        {
            var graph = InputManager.getInstance().GetGraph(graphId);
            if (graph == null)
                return null;

            // A graph gets at most one output node per sink ID, like CreateInput.
            if (graph.Nodes.OfType<OutputNode>().Any(c => c.LastSinkID == sinkOrElementId))
                return null;

            try
            {
                return InputManager.getInstance().CreateOutputNode(graphId, sinkOrElementId);
            }
            catch
            {
                return null;
            }
        }

        public bool CreateConnectionSet(string sourceOrElementId, string sinkOrElementId, string bankId, bool addFeedback)
        {
            var bank = InputManager.getInstance().GetBank(bankId);
            if (bank == null)
                return false;

            foreach (var graph in bank.Graphs)
            {
                // A new set is refused when any graph in the bank already has both an input for
                // this source and an output for this sink.
                if (graph.Nodes.OfType<InputNode>().Any(c => c.LastSourceID == sourceOrElementId) &&
                    graph.Nodes.OfType<OutputNode>().Any(c => c.LastSinkID == sinkOrElementId))
                    return false;
            }

            var graphMetdata = InputManager.getInstance().CreateAdapterGraph(sourceOrElementId, sinkOrElementId, addFeedback);
            if (graphMetdata != null)
            {
                // NextName sees the names of all graphs in the bank, so the new set gets a name
                // not used there yet.
                graphMetdata.Name = LumosTools.NextName(bank.Graphs.Select(c => c.Name), "Connection set");
                bank.AddGraph(graphMetdata);
                return true;
            }

            return false;
        }

        public bool CreateEmptyConnectionSet(string bankId)
        {
            var bank = InputManager.getInstance().GetBank(bankId);
            if (bank == null)
                return false;

            var graphMetdata = InputManager.getInstance().CreateAdapterGraph();
            if (graphMetdata != null)
            {
                // Same naming as CreateConnectionSet, but starting from "Empty Connection set".
                graphMetdata.Name = LumosTools.NextName(bank.Graphs.Select(c => c.Name), "Empty Connection set");
                bank.AddGraph(graphMetdata);
                return true;
            }

            return false;
        }

        /// <summary>
        /// True only when every removal returns true. An exception is logged and leaves the result
        /// unchanged. Example: results true, false and an exception give false. A null array gives
        /// true.
        /// </summary>
        public bool DeleteConnections(string[] graphIds)
        {
            bool result = true;

            foreach (var c in graphIds.NullToEmpty())
            {
                try
                {
                    result &= InputManager.getInstance().RemoveAdapterGraph(c);
                }
                catch(Exception e)
                {
                    log.Error("Exception when deleting Graph", e);
                }
            }

            return result;
        }

        public bool MoveConnections(string[] graphIds, string targetBank)
        {
            var bank = InputManager.getInstance().GetBank(targetBank);
            if (bank == null)
                return false;

            // Unknown graph IDs are skipped. A graph without a bank is added, a graph in another
            // bank is moved, and a graph already in the target is left alone. The result is true
            // whenever the target bank exists.
            foreach (var o in graphIds.NullToEmpty())
            {
                var graph = InputManager.getInstance().GetGraph(o);
                if (graph == null)
                    continue;

                if (graph.ParentBank == null)
                {
                    bank.AddGraph(graph);
                }
                else if(graph.ParentBank.ID != targetBank)
                {
                    graph.ParentBank.RemoveGraph(graph);
                    bank.AddGraph(graph);
                }
            }

            return true;
        }

        public string CloneBank(string bankId)
        {
            var oldBank = InputManager.getInstance().GetBank(bankId);
            if (oldBank == null)
                return null;

            // The cloned bank starts inactive and is named "Copy of" plus the old name, and each
            // of its graphs is cloned straight into it.
            var bank = InputManager.getInstance().CreateNewBank();
            bank.Active = false;
            bank.Name = "Copy of " + oldBank.Name;

            foreach (var graphMetdata in oldBank.Graphs)
            {
                CloneConnection(graphMetdata.ID, bank);
            }

            return bank.ID;
        }

        /// <summary>
        /// Clones a graph into the bank that already holds it.
        /// </summary>
        public string CloneConnection(string graphId)
        {
            return CloneConnection(graphId, null);
        }

        /// <summary>
        /// Rebuilds a graph node by node, then edge by edge. New nodes get new IDs, so
        /// graphNodeIdLookup maps each old node ID to its clone and edges are rebuilt through it.
        /// The clone starts inactive, is added to the bank before any node is created, and has
        /// InitAfterLoad called once at the end. Returns null when the graph or a bank is unknown.
        /// </summary>
        private string CloneConnection(string graphId, IBank targetBank)
        {
            var graphMetdata = InputManager.getInstance().GetGraph(graphId);
            if (graphMetdata == null)
                return null;

            IBank parentBank = targetBank ?? graphMetdata.ParentBank;
            if (parentBank == null)
                return null;

            var newGraphMetdata = InputManager.getInstance().CreateAdapterGraph();
            newGraphMetdata.Active = false;
            newGraphMetdata.Name = "Copy of " + graphMetdata.Name;
			parentBank.AddGraph(newGraphMetdata);

			var graphNodeIdLookup = new Dictionary<GraphNodeID, GraphNodeID>();

            foreach (var node in graphMetdata.Nodes)
            {
                IGraphNode newNode = null;
                // True means the name parameter is copied. Input and output nodes take their
                // IsNameSet value, so an unset name is not copied; other node types always copy
                // it.
                bool nameLinked = true;

                if (node is InputNode)
                {
                    try
                    {
                        // The input node is recreated from the source ID it last used. An
                        // ArgumentException from a missing source is logged, and only this node is
                        // left out.
                        var newInput = InputManager.getInstance().CreateInputNode(newGraphMetdata.ID, ((InputNode)node).LastSourceID);
                        newNode = newGraphMetdata.GetNode(newInput.NodeID);
                        nameLinked = ((InputNode)node).IsNameSet;
                    }
                    catch (ArgumentException)
                    {
                        log.Info("Unable to clone Node {0}, as the corresponding Source is missing", node.Name);
                        continue;
                    }
                }
                else if (node is OutputNode)
                {
                    try
                    {
                        var newInput = InputManager.getInstance().CreateOutputNode(newGraphMetdata.ID, ((OutputNode)node).LastSinkID);
                        newNode = newGraphMetdata.GetNode(newInput.NodeID);
                        nameLinked = ((OutputNode)node).IsNameSet;
                    }
                    catch (ArgumentException)
                    {
                        log.Info("Unable to clone Node {0}, as the corresponding Sink is missing", node.Name);
						continue;
                    }
                }
                else
                {
                    // Nodes other than inputs and outputs are recreated from their Type alone.
                    var newNodeLocator = InputManager.getInstance().CreateAndAddNode(newGraphMetdata.ID, node.Type);
                    newNode = newGraphMetdata.GetNode(newNodeLocator);
                }

                if (newNode == null)
                {
                    continue;
                }

                //Collect all new Nodes
                graphNodeIdLookup[node.ID] = newNode.ID;
                foreach (var parameter in node.Parameters)
                {
                    // The name parameter is skipped when nameLinked is false, and every other
                    // parameter is copied by value.
                    if(LumosLib.PARA_NAME == parameter.Name && !nameLinked)
                        continue;
                    newNode.setParameter(parameter, node.getParameter(parameter));
                }
            }

            foreach (var edge in graphMetdata.Edges)
            {
                // Edges touching a node that was not cloned are dropped.
                if (!graphNodeIdLookup.ContainsKey(edge.Source.NodeID))
                {
                    continue;
                }

                if (!graphNodeIdLookup.ContainsKey(edge.Target.NodeID))
                {
                    continue;
                }

                var orgSource = graphMetdata.GetNode(edge.Source.NodeID)?.Outputs.FirstOrDefault(c => c.ID == edge.Source);
                var orgTarget = graphMetdata.GetNode(edge.Target.NodeID)?.Inputs.FirstOrDefault(c => c.ID == edge.Target);

                if (orgSource == null || orgTarget == null)
                {
                    continue;
                }

                // Port IDs differ in the clone, so ports are matched by name. Example: an edge
                // from port "Value" of N1 to port "In" of N2 is rebuilt between the ports of the
                // same names on the clones of N1 and N2.
                var source = newGraphMetdata.GetNode(graphNodeIdLookup[edge.Source.NodeID])?.Outputs.FirstOrDefault(c => c.Name == orgSource.Name);
                var target = newGraphMetdata.GetNode(graphNodeIdLookup[edge.Target.NodeID])?.Inputs.FirstOrDefault(c => c.Name == orgTarget.Name);

                if (source == null || target == null)
                {
                    continue;
                }

                newGraphMetdata.AddEdge(new GraphEdge { Source = source.ID, Target = target.ID });
            }

            newGraphMetdata.InitAfterLoad();
            return newGraphMetdata.ID;
        }

        public bool? DeleteEdge(GraphNodePortID from, GraphNodePortID to)
        {
            // Both ports must be in the same graph; otherwise false.
            if (!Equals(from.NodeID.GraphID, to.NodeID.GraphID))
                return false;

            var graph = InputManager.getInstance().GetGraph(from.NodeID.GraphID);
            if (graph == null)
                return false;

            var result = graph.RemoveEdge(new GraphEdge { Source = from, Target = to });

            return result;
        }

        /// <summary>
        /// Ports may be given in either order. If from is not an output or to is not an input, they
        /// are swapped and tested again, and false is returned when neither order links an output
        /// to an input. Exceptions during checking or adding are logged and give false.
        /// </summary>
        public bool? AddEdge(GraphNodePortID from, GraphNodePortID to)
        {
            IGraph graph = null;

            try
            {
                if (!Equals(from.NodeID.GraphID, to.NodeID.GraphID))
                    return false;

                graph = InputManager.getInstance().GetGraph(from.NodeID.GraphID);
                if (graph == null)
                    return false;

                // Sets of all output and input port IDs in the graph, used to decide the direction
                // of the edge.
                var allOutputs = graph.Nodes.SelectMany(c => c.Outputs).Select(c => c.ID).ToHashSet();
                var allInputs = graph.Nodes.SelectMany(c => c.Inputs).Select(c => c.ID).ToHashSet();

                bool isOutputToInput = allOutputs.Contains(from) && allInputs.Contains(to);
                if (!isOutputToInput)
                {
                    var tmp = from;
                    from = to;
                    to = tmp;
                    isOutputToInput = allOutputs.Contains(from) && allInputs.Contains(to);
                }

                if (!isOutputToInput)
                    return false;
            }
            catch(Exception ex)
            {
                log.Error(String.Empty, ex);
                return false;
            }

            try
            {
                return graph.AddEdge(new GraphEdge { Source = from, Target = to });
            }
            catch(Exception ex)
            {
                log.Error(String.Empty, ex);
            }

            return false;
        }

        /// <summary>
        /// Returns false for an unknown graph but null for an unknown node, otherwise RemoveNode's
        /// result.
        /// </summary>
        public bool? DeleteNode(GraphNodeID nodeId)
        {
            var graph = InputManager.getInstance().GetGraph(nodeId.GraphID);
            if (graph == null)
                return false;

            var node = graph.GetNode(nodeId);
            if (node == null)
                return null;

            return graph.RemoveNode(node);
        }

        /// <summary>
        /// Any exception from node creation gives null.
        /// </summary>
        public GraphNodeID? AddNewNode(string graphId, string type)
        {
            try
            {
                return InputManager.getInstance().CreateAndAddNode(graphId, type);
            }
            catch
            {
                return null;
            }
        }

        public bool AddOrUpdatePowerSource(PowerSource ps)
        {
            // First tries to update an existing power source with a null ID. If that fails, a new
            // one is created under the same name and updated again with its ID.
            var result = ElectricityManager.getInstance().updatePowerSource(ps, null);
            if (!result)
            {
                var psNew = ElectricityManager.getInstance().createPowerSource(ps.Name, null);
                result = ElectricityManager.getInstance().updatePowerSource(ps, psNew.ID);
            }

            return result;
        }

        public bool DeletePowerSource(string id)
        {
            bool result = ElectricityManager.getInstance().removePowerSource(id);
            return result;
        }


        /// <summary>
        /// Minimal IValueSource that reports the given name as both SourceID and Name and is always
        /// Active. It marks values written by the DMX and procedure commands.
        /// </summary>
        private class UISourceWrapper : IValueSource
        {
            private readonly string name;
            public UISourceWrapper(string name)
            {
                this.name = name;
            }

            string IValueSource.SourceID
            {
                get { return name; }
            }

            string IValueSource.Name
            {
                get { return name; }
            }

            bool IValueSource.Active
            {
                get { return true; }
            }
        }

    }
}
