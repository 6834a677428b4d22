/*
 * Base for triggers that decide when each registered scene of a scene list fires. It keeps one
 * SceneBag per scene ID, holding the subclass-typed value T parsed from a trigger string in
 * createOrUpdateSceneBag. triggerScene fires at once for GOTO, GONEXT and GOBACK, and for
 * SCENELIST_START when the parent has AUTOSTART_AFTER_GO set. Otherwise it asks
 * performTriggerScene whether to fire, mark the bag as the waiting RunningScene, or do nothing.
 * Firing builds TriggerEventArgs, stores the reason in the bag and raises SceneTriggered.
 * preparePlay, sceneListStopped and removing firings clear RunningScene, and Dispose drops all
 * subscribers before calling DisposeHook once.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using org.symefen.lumos.Kernel.Exceptions;
using LumosLIB.Kernel.Log;
using org.symefen.lumos.Kernel.Run;
using org.symefen.lumos.Kernel.Scene.Fade;
using org.symefen.lumos.Kernel.SceneList;

namespace org.symefen.lumos.Kernel.Scene.Trigger
{
    public abstract class AbstractSceneTrigger<T> : ISceneTrigger
    {
        /// <summary>
        /// These are the subclass verdicts handled in triggerScene. NONE returns false. RUNNING
        /// stores the bag as RunningScene. TRIGGER fires and keeps RunningScene.
        /// TRIGGER_REMOVE_RUNNING fires and clears RunningScene when it holds this bag.
        /// </summary>
        protected enum ETriggerAction
        {
            NONE,
            RUNNING,
            TRIGGER,
            TRIGGER_REMOVE_RUNNING,
        }

        private bool enabled;
        private ISceneList parent;

        protected readonly ILumosLog log;

        protected AbstractSceneTrigger()
        {
            log = LumosLogger.getInstance(GetType());
        }

        protected abstract class SceneBag<V>
        {
            public readonly IScene Scene;
            public readonly String Name;

            public SceneBag(IScene scene, String name, V triggerValue)
            {
                // Only the scene is required. Name and trigger value may be null.
                if (scene == null)
                    throw new ArgumentNullException();
                Scene = scene;
                Name = name;
                TriggerValue = triggerValue;
            }

            public abstract ETriggerStyle Style { get; }

            public V TriggerValue { get; set; }

            /// <summary>
            /// The base returns null. Subclasses with a numeric trigger can override it, and the
            /// value ends up in TriggerMetadata.
            /// </summary>
            public virtual long? TriggerValueNumeric
            {
                get { return null; }
            }

            public bool Triggered { get; set; }

            public object Tag { get; set; }

            public ETriggerReason LastReason { get; set; }

            /// <summary>
            /// Bags match on scene ID plus the concrete bag type, so two bag subclasses for the
            /// same scene are not equal.
            /// </summary>
            public override bool Equals(Object obj)
            {
                if (obj is SceneBag<V>)
                {
                    SceneBag<V> bag = (SceneBag<V>)obj;
                    return bag.Scene.ID.Equals(Scene.ID) && bag.GetType().Equals(GetType());
                }
                return false;
            }

            public override int GetHashCode()
            {
                return Scene.GetHashCode();
            }
        }

        public abstract ReadOnlyCollection<TriggerObject> SupportedExpressions { get; }

        public abstract void Trigger();

        public bool Enabled
        {
            get { return enabled; }
            set
            {
                enabled = value;

            }
        }

        public virtual ISceneList Parent
        {
            get { return parent; }
            set
            {
                parent = value;
            }
        }

        #region Private Attributes

        /// <summary>
        /// registerScene removes the bag found for a scene ID before adding a new one, and
        /// addSceneBag skips equal bags.
        /// </summary>
        private readonly List<SceneBag<T>> registeredScenes = new List<SceneBag<T>>();

        /// <summary>
        /// This holds at most one bag that is waiting to fire. Its private setter means only this
        /// class changes it.
        /// </summary>
        protected SceneBag<T> RunningScene { get; private set; }

        #endregion

        public virtual bool IsTriggerWaiting(IScene s)
        {
            return RunningScene != null && RunningScene.Scene.ID.Equals(s.ID);
        }

        #region Events

        private EventHandler<WaitEventArgs> _sceneWaiting;
        public event EventHandler<WaitEventArgs> SceneWaiting
        {
            add
            {
                // Adding a handler that is already subscribed is ignored, so each handler runs at
                // most once per event. Removing from an empty event is a no-op.
                if (_sceneWaiting == null || !_sceneWaiting.GetInvocationList().Contains(value))
                    _sceneWaiting += value;
            }
            remove
            {
                if (_sceneWaiting != null)
                    _sceneWaiting -= value;

            }
        }

        private EventHandler<TriggerEventArgs> _sceneTriggered;

        public event EventHandler<TriggerEventArgs> SceneTriggered
        {
            add
            {
                if (_sceneTriggered == null || !_sceneTriggered.GetInvocationList().Contains(value))
                    _sceneTriggered += value;
            }
            remove
            {
                if (_sceneTriggered != null)
                    _sceneTriggered -= value;

            }
        }

        #endregion

        #region Functions

        /// <summary>
        /// The subclass decides success. A true result with a null newBag leaves the registered bag
        /// as it is, and a false result changes nothing here.
        /// </summary>
        public bool registerScene(IScene scene, String name, String trigger)
        {
            SceneBag<T> oldBag = getSceneBag(scene);
            SceneBag<T> newBag;
            bool result = createOrUpdateSceneBag(scene, name, trigger, oldBag, out newBag);
            if (result)
            {
                if (newBag != null)
                {
                    if (oldBag != null)
                        removeSceneBag(oldBag);
                    addSceneBag(newBag);
                }
            }
            return result;
        }

        protected abstract bool createOrUpdateSceneBag(IScene scene, string name, string trigger, SceneBag<T> existing, out SceneBag<T> newOne);

        public bool deregisterScene(IScene scene)
        {
            SceneBag<T> bag = getSceneBag(scene);
            if (bag != null)
            {
                removeSceneBag(bag);

                return true;
            }
            return false;
        }

        public bool containsScene(IScene scene)
        {
            return getSceneBag(scene) != null;
        }

        /// <summary>
        /// The display text comes from the bag's ToString, which subclasses can override.
        /// </summary>
        public TriggerValue getTriggerValues(IScene scene)
        {
            SceneBag<T> bag = getSceneBag(scene);
            if (bag != null)
                return new TriggerValue(bag.Name, bag.ToString());
            return TriggerValue.EMPTY;
        }

        public TriggerMetadata getTriggerMetadata(IScene scene)
        {
            SceneBag<T> bag = getSceneBag(scene);
            if (bag != null)
            {
                TriggerValue value = this.getTriggerValues(scene);
                return new TriggerMetadata(value, bag.Style, bag.TriggerValueNumeric);
            }
            return TriggerMetadata.EMPTY;
        }

        /// <summary>
        /// Throws for unregistered scenes. If this scene was waiting as RunningScene, the wait is
        /// cleared so the scene is not fired again as waiting.
        /// </summary>
        public void preparePlay(IScene scene)
        {
            SceneBag<T> bag = getSceneBag(scene);
            if (bag == null)
                throw new NotRegisteredException("This Scene is not registered in the Trigger");
            else
            {
                if (RunningScene != null && RunningScene.Scene.ID.Equals(scene.ID))
                    RunningScene = null;
            }
        }

        public bool triggerScene(IScene scene, ETriggerReason reason, long? prevSceneOffset, long? prevSceneDuration)
        {
            SceneBag<T> bag = getSceneBag(scene);
            if (bag == null)
                return false;

            // Manual navigation always fires at once and may clear RunningScene, without asking
            // the subclass.
            if (reason == ETriggerReason.GOTO
                || reason == ETriggerReason.GONEXT || reason == ETriggerReason.GOBACK)
            {
                triggerScene(bag, true, reason);
                return true;
            }

            // Parent is dereferenced for SCENELIST_START, so it must be set before such a reason
            // arrives.
            if (reason == ETriggerReason.SCENELIST_START && (Parent.Options & ESceneListOptions.AUTOSTART_AFTER_GO) == ESceneListOptions.AUTOSTART_AFTER_GO)
            {
                triggerScene(bag, true, reason);
                return true;
            }

            //don't trigger running scene
            bool isRunning = RunningScene != null && RunningScene.Equals(bag);

            // isRunning lets the subclass see that the bag is already the waiting RunningScene
            // before it chooses an action.
            ETriggerAction action = performTriggerScene(scene, bag, reason, isRunning, prevSceneOffset, prevSceneDuration);

            switch (action)
            {
                case ETriggerAction.RUNNING:
                    RunningScene = bag;
                    break;
                case ETriggerAction.TRIGGER_REMOVE_RUNNING:
                    triggerScene(bag, true, reason);
                    break;
                case ETriggerAction.TRIGGER:
                    triggerScene(bag, false, reason);
                    break;
                default:
                    return false;
            }

            return true;
        }

        protected abstract ETriggerAction performTriggerScene(IScene scene, SceneBag<T> bag, ETriggerReason reason, bool isRunning, long? prevSceneOffset, long? prevSceneDuration);

        protected abstract TriggerEventArgs CreateTriggerArgs(SceneBag<T> bag);

        /// <summary>
        /// This passes UNKNOWN, so the args always come from CreateTriggerArgs.
        /// </summary>
        protected void triggerScene(SceneBag<T> bag, bool removeRunning)
        {
            triggerScene(bag, removeRunning, ETriggerReason.UNKNOWN);
        }

        public void sceneListStopped()
        {
            RunningScene = null;
        }

        /// <summary>
        /// Go-type reasons, and SCENELIST_START with autostart, produce absolute offset 0 at the
        /// scene's index. Every other reason takes its args from the subclass.
        /// </summary>
        private void triggerScene(SceneBag<T> bag, bool removeRunning, ETriggerReason reason)
        {
            log.Debug("Triggering: {0}", bag.Scene.Name);
            
            TriggerEventArgs args;
            switch(reason)
            {
                case ETriggerReason.GO:
                case ETriggerReason.GOTO:
                case ETriggerReason.GONEXT:
                case ETriggerReason.GOBACK:
                    args = new TriggerEventArgs(bag.Scene.ID, bag.Scene.SceneIndex, 0, TriggerEventArgs.EOffsetOptions.ABSOLUTE, reason);
                    break;
                case ETriggerReason.SCENELIST_START:
                    if ((Parent.Options & ESceneListOptions.AUTOSTART_AFTER_GO) == ESceneListOptions.AUTOSTART_AFTER_GO)
                    {
                        args = new TriggerEventArgs(bag.Scene.ID, bag.Scene.SceneIndex, 0, TriggerEventArgs.EOffsetOptions.ABSOLUTE, reason);
                        break;
                    }
                    goto default;
                default:
                    args = CreateTriggerArgs(bag);
                    break;
            }
            // If CreateTriggerArgs returns null, no event is raised and LastReason stays
            // unchanged, but the RunningScene clearing below still runs.
            if (args != null)
            {
                bag.LastReason = args.Reason;
                OnSceneTriggered(args);
            }
            // With SCENELIST_START and removeRunning set, RunningScene is cleared even when it
            // holds a different bag.
            if (removeRunning && (bag.Equals(RunningScene) || reason == ETriggerReason.SCENELIST_START))
                RunningScene = null;
        }

        /// <summary>
        /// This is true while KernelRunManager reports startup or running.
        /// </summary>
        protected bool TriggerThreadRunPredicate
        {
            get
            {
                return KernelRunManager.getInstance().KernelStartupOrRunning;
            }
        }

        private void addSceneBag(SceneBag<T> bag)
        {
            if (!registeredScenes.Contains(bag))
                registeredScenes.Add(bag);
        }

        private void removeSceneBag(SceneBag<T> bag)
        {
            registeredScenes.Remove(bag);
        }

        private SceneBag<T> getSceneBag(IScene scene)
        {
            // This is a linear search by scene ID that returns null when nothing matches.
            return registeredScenes.FirstOrDefault(c => c.Scene.ID.Equals(scene.ID));
        }

        protected void OnSceneWaiting(WaitEventArgs args)
        {
            if (_sceneWaiting != null)
                _sceneWaiting(this, args);
        }

        private void OnSceneTriggered(TriggerEventArgs args)
        {
            if (_sceneTriggered != null)
                _sceneTriggered(this, args);
        }

        #endregion

        public ETriggerReason getLastReason(IScene scene)
        {
            if (scene == null)
                return ETriggerReason.UNKNOWN;
            SceneBag<T> bag = getSceneBag(scene);
            if (bag == null)
                return ETriggerReason.UNKNOWN;
            return bag.LastReason;
        }

        /// <summary>
        /// getSceneBag returns null for an unregistered scene, which is then dereferenced, so the
        /// scene must already be registered.
        /// </summary>
        public T GetTriggerValue(IScene scene)
        {
            return getSceneBag(scene).TriggerValue;
        }

        #region IDisposable Members

        private bool disposed;

        public bool IsDisposed
        {
            get { return disposed; }
        }

        /// <summary>
        /// Repeated calls return early, so DisposeHook runs at most once.
        /// </summary>
        public void Dispose()
        {
            if (disposed)
                return;
            _sceneWaiting = null;
            _sceneTriggered = null;
            DisposeHook();
            disposed = true;
        }

        protected virtual void DisposeHook() { }

        #endregion
    }
}
