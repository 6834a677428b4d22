/*
 * Declares the contract for a list of scenes, bundling lookup, parameters, scene container,
 * disposal, messaging, saving and project-item roles into one interface. Scenes are exposed as a
 * synchronized read-only collection and through two indexers, while the list itself is changed
 * through the add, insert, remove and move methods. Most playback methods such as play, go, goTo,
 * goBack, stop and pause return a bool.
 */
using org.symefen.lumos.Kernel.Messaging;
using org.symefen.lumos.Kernel.Messaging.Producer;
using org.symefen.lumos.Kernel.Naming;
using org.symefen.lumos.Kernel.Project;
using org.symefen.lumos.Kernel.Resource;
using org.symefen.lumos.Kernel.Scene;
using org.symefen.lumos.Kernel.Scene.Fanning;
using org.symefen.lumos.Kernel.Scene.Trigger;
using LumosLIB.Kernel;
using LumosLIB.Kernel.Scene.Fanning;
using LumosLIB.Tools;
using System;

namespace org.symefen.lumos.Kernel.SceneList {
	public interface ISceneList : IGUISceneList, ILookupable, IParameterable<SceneListParameter>, ISceneContainer, IDisposable, IMessageProducer, ILumosSaveable, IProjectItem, ISceneListDefaultableParameter {
		event LumosMessageEvent ScenelistStart;
		event LumosMessageEvent ScenelistStop;
		event LumosMessageEvent ScenelistChanged;
		event LumosMessageEvent SceneChanged;
		event LumosMessageEvent FadeChanged;

		#region properties
		uint Number { get; set; }
		string Name { get; set; }
		ESceneListReleaseMode ReleaseMode { get; set; }
		ESceneListPlayMode PlayMode { get; set; }
		ESceneListOptions Options { get; set; }
		/// <summary>
		/// The collection offers no setter; addScene, insertScene, removeScene, removeAll and
		/// moveScene are the members declared for changing the list.
		/// </summary>
		SynchronizedReadOnlyCollection<IScene> Scenes { get; }
		/// <summary>
		/// The GUI timings are typed as NumericFannedValue, whereas GoBackTime, GoToTime and
		/// ReleaseTime below take the more general IFannedValue.
		/// </summary>
		NumericFannedValue GUIGoBackTime { get; set; }
		NumericFannedValue GUIGoToTime { get; set; }
		NumericFannedValue GUIReleaseTime { get; set; }
		/// <summary>
		/// Scenes can be fetched by position here or by their string ID in the next indexer.
		/// </summary>
		IScene this[int sceneIndex] { get; }
		IScene this[string sceneID] { get; }
		IFannedValue GoBackTime { get; set; }
		IFannedValue GoToTime { get; set; }
		IFannedValue ReleaseTime { get; set; }
		string BeatSource { get; set; }
		ELastUsedUpdate LastUsedUpdate { get; set; }
		Mixer.EMixerMode MixerMode { get; set; }
		bool IsReleasing { get; }
		#endregion
		#region methods
		void registerList();
		void unregisterList();
		bool addScene(IScene scene);
		/// <summary>
		/// The overloads widen step by step: the scene alone, then a setDefaults flag, then an
		/// explicit TriggerValue as well.
		/// </summary>
		bool addScene(IScene scene, bool setDefaults);
		bool addScene(IScene scene, TriggerValue trigger, bool setDefaults);
		bool insertScene(IScene scene, int index);
		bool insertScene(IScene scene, int index, TriggerValue trigger, bool setDefaults);
		bool removeScene(IScene scene);
		bool removeAll();
		/// <summary>
		/// Moves a scene by its ID, unlike removeScene, which takes the IScene itself.
		/// </summary>
		bool moveScene(string sceneId, int destIndex);
		bool play();
		bool stomp(bool active);
		bool stop();
		bool stop(bool immediate);
		bool goBack();
		bool goTo(int index);
		bool goNext(int index);
		bool go();
		/// <summary>
		/// Unlike the other playback methods, load returns nothing.
		/// </summary>
		void load(int index);
		bool pause();
		bool reset();
		void reassignSceneNumbers();
		/// <summary>
		///		Cloning as configuration
		/// </summary>
		ISceneListConfiguration CloneConfiguration();

		/// <summary>
		/// Takes the path split into parts and a pointer into that array, the same shape as the
		/// lookup methods on groups, timecodes, markers and tracks.
		/// </summary>
		object lookupSceneList(string[] parts, int pointer);
		#endregion

	}
}
