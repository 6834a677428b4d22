/*
 * Declares a group holding scene lists, exposed as a read-only collection and by list ID through
 * the indexer. Lists are added and removed one at a time or as a sequence.
 */
using org.symefen.lumos.Kernel.Naming;
using LumosLIB.Kernel;
using org.symefen.lumos.Kernel.Resource;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Threading.Tasks;
using org.symefen.lumos.Kernel.Project;

namespace org.symefen.lumos.Kernel.SceneList
{
	public interface ISceneListGroup : IGUISceneListGroup, IParameterable<SceneListGroupParameter>, ILookupable, ILumosSaveable, IProjectItem, IDisposable
	{
		event EventHandler SceneListAdded;
		event EventHandler SceneListRemoved;
		event EventHandler<SceneListGroupActionEventArgs> SceneListsStarted;
		event EventHandler<SceneListGroupActionEventArgs> SceneListsStopped;

		ReadOnlyCollection<ISceneList> SceneLists { get; }
		ISceneList this[string sceneListID] { get; }

		/// <summary>
		/// Both bulk operations are asynchronous, take an optional exceptId that defaults to null,
		/// and yield a sequence of scene lists.
		/// </summary>
		Task<IEnumerable<ISceneList>> StartAllListsAsync(string exceptId = null);
		Task<IEnumerable<ISceneList>> StopAllListsAsync(string exceptId = null);
		bool addSceneList(ISceneList sceneList);
		bool addSceneLists(IEnumerable<ISceneList> sceneLists);
		bool removeSceneList(ISceneList sceneList);
		bool removeSceneLists(IEnumerable<ISceneList> sceneLists);

		object lookupSceneListGroup(string[] parts, int pointer);
	}
}
