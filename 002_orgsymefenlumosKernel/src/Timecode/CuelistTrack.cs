/*
 * Ties a timecode track to one scene list. Starting the track calls the list's go and stopping
 * calls stop(true); per-frame processing does nothing, so once started the list runs on its own
 * timing. The list is kept as the only entry of a change-event list and is replaced in full on
 * every assignment. It is saved only by its ID, which loading resolves back through the scene list
 * manager.
 */
using System;
using org.symefen.lumos.Kernel.SceneList;
using System.Collections.ObjectModel;
using System.Linq;
using LumosLIB.Kernel.Log;
using org.symefen.lumos.Kernel.Resource;
using org.symefen.lumos.Kernel.Exceptions;
using LumosLIB.Tools.Collections;
using org.symefen.lumos.Kernel.Project;
using org.symefen.lumos.Kernel.Naming;
using org.symefen.lumos.Kernel.Timecode.Tracks;

namespace org.symefen.lumos.Kernel.Timecode
{
    public class CuelistTrack : Track
    {


        /// <summary>
        /// Holds zero or one scene list, because both the SceneList setter and SetScenelist clear
        /// it before adding; SceneList reads its first entry.
        /// </summary>
        private readonly ChangeEventList<ISceneList> _sceneLists;

        private int _sceneCount;

        public ReadOnlyCollection<ISceneList> SceneLists
        {
            get
            {
                lock (_sceneLists)
                {
                    // Copies the list while holding the lock, so callers get a snapshot that later
                    // replacements do not change.
                    return _sceneLists.ToList().AsReadOnly();
                }
            }
        }

        public CuelistTrack(String id) : base(id)
        {
            TrackType = ETrackType.CUELIST;

            // The name selector casts each item to IGUISceneList, so any stored list must also
            // implement that interface when the selector runs.
            _sceneLists = new ChangeEventList<ISceneList>("Scenelist", OnSceneListChanged, (c => ((IGUISceneList)c.Item).Name));
        }

        public int SceneCount
        {
            get
            {
                // Counts the scenes of the current list through its GUI interface, or returns 0
                // when no list is set.
                return SceneList != null ? ((IGUISceneList)SceneList).GUIScenes.Count : 0;
            }
            private set
            {
                _sceneCount = value;
                OnPropertyChanged(new PropertyChangedEventArgs("SceneCount", value));
            }
        }

        public ISceneList SceneList
        {
            get
            {
                return _sceneLists.FirstOrDefault();
            }
            private set
            {
                // Raises a change named "Scenelist" but does not update Childs; SetScenelist does
                // the reverse.
                _sceneLists.Clear();
                _sceneLists.Add(value);
                OnPropertyChanged(new PropertyChangedEventArgs("Scenelist", value));
            }
        }

        #region scenelists

        private void OnSceneListChanged(ChangeEventList<ISceneList> source, CollectionPropertyChangedEventArgs args)
        {
        }

        public void SetScenelist(ISceneList sceneList) {
            _sceneLists.Clear();
            _sceneLists.Add(sceneList);
            // Childs mirrors the stored lists' IDs, so after this call it holds just the new
            // list's ID.
            Childs = _sceneLists.Select(s => ((IGUISceneList)s).ID).ToArray();
        }
        #endregion

        public override void processStart()
        {
            // Does nothing when no cue list is set.
            SceneList?.go();
        }

        public override void proccessNextFrame(Int64 tick)
        {
            //do nothing.
        }

        public override void processStop()
        {
            SceneList?.stop(true);
        }

        public override void saveToManagedTree(ManagedTreeItem item, LumosIOContext context)
        {
            item.setValue("ScenelistID", ((IGUISceneList)SceneList)?.ID);
            base.saveToManagedTree(item, context);
        }

        public override void loadFromManagedTree(ManagedTreeItem item, LumosIOContext context)
        {
            base.loadFromManagedTree(item, context);
            // A missing ID ends the load with an exception instead of leaving the track without a
            // list.
            if (!item.hasValue<String>("ScenelistID"))
                throw ItemLoadException.UnableToLoad("ScenelistID", "ScenelistTrack");
            SceneList = (SceneListManager.getInstance().GetSceneListByID(item.getValue<String>("ScenelistID")));
        }
    }
}
