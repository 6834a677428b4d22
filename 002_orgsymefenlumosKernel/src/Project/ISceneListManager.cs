using System;
using System.Collections.Generic;
using org.symefen.lumos.Kernel.Resource;
using org.symefen.lumos.Kernel.Run;
using org.symefen.lumos.Kernel.SceneList;

namespace org.symefen.lumos.Kernel.Project
{
    /// <summary>
    /// Creator and manager for scenelists.
    /// </summary>
    public interface ISceneListManager : IGUISceneListManager, ILumosProjectManager
    {
        /// <summary>
        /// Dispatched when a scenelist has been added.
        /// </summary>
        event EventHandler<SceneListEventArgs> SceneListAdded;

        /// <summary>
        /// Dispatched when a scenelist has been removed.
        /// </summary>
        event EventHandler<SceneListEventArgs> SceneListRemoved;

        /// <summary>
        /// Dispatched when the state of a scenelist has changed.
        /// </summary>
        event EventHandler<SceneListEventArgs> SceneListStateChanged;

        /// <summary>
        /// Dispatched when a scenelist group has been added.
        /// </summary>
        event EventHandler<SceneListGroupEventArgs> SceneListGroupAdded;

        /// <summary>
        /// Dispatched when a scenelist group has been removed.
        /// </summary>
        event EventHandler<SceneListGroupEventArgs> SceneListGroupRemoved;

        /// <summary>
        /// All scenelists.
        /// </summary>
        IEnumerable<ISceneList> SceneLists { get; }

        /// <summary>
        /// All scenelist groups.
        /// </summary>
        IEnumerable<ISceneListGroup> SceneListGroups { get; }

        /// <summary>
        /// Get the scenelist with specified id.
        /// </summary>
        ISceneList GetSceneListByID(string sceneListID);

        /// <summary>
        /// Get the scenelist with specified id using default data.
        /// </summary>
        ISceneList GetSceneListByID(string sceneListID, LumosIOContext context);

        /// <summary>
        /// Get the scenelist with specified number.
        /// </summary>
        ISceneList GetSceneListByNumber(uint sceneListNumber);

        /// <summary>
        /// Get the scenelist group with specified id.
        /// </summary>
        ISceneListGroup GetSceneListGroupByID(string sceneListGroupID);

        /// <summary>
        /// Get the scenelistgroup with specified id using default data.
        /// </summary>
        ISceneListGroup GetSceneListGroupByID(string sceneListGroupID, LumosIOContext context);

        /// <summary>
        /// Remove a specified scenelist.
        /// </summary>
        bool removeSceneList(ISceneList sceneList);

        /// <summary>
        /// Create a new scenelist.
        /// </summary>
        ISceneList createNewSceneList();

        /// <summary>
        /// Create a new scenelist.
        /// </summary>
        ISceneList createNewSceneList(ISceneListConfiguration config);

        /// <summary>
        /// Remove a specified scenelist group.
        /// </summary>
        bool removeSceneListGroup(ISceneListGroup sceneListGroup);

        /// <summary>
        /// Create a new scenelist group.
        /// </summary>
        ISceneListGroup createNewSceneListGroup();

        /// <summary>
        /// Stop all running scenelists.
        /// </summary>
        void StopAllCuelists(bool? immediate = null);

        /// <summary>
        /// Checks whether a scenelist number is unique.
        /// </summary>
        bool IsScenelistNumberUnique(uint number, params string[] excludeScenelists);
    }
}
