using System;
using LumosLIB.Kernel;
using org.symefen.lumos.Kernel.HAL;
using org.symefen.lumos.Kernel.Naming;
using org.symefen.lumos.Kernel.Scene.Trigger;
using org.symefen.lumos.Kernel.SceneList;

namespace org.symefen.lumos.Kernel.Scene.Entry
{
    /// <summary>
    /// Base of the objects that play scenes (scene lists and programmers): it owns their ID, the
    /// realtime timestamp their scenes and mixer register share, and the running HAL timestamp
    /// handed to each scene's GetOutputValues. Scene triggers are kept by the subclass; without
    /// one a scene has no trigger (EMPTY).
    /// </summary>
    public abstract class AbstractSceneContainer : LumosRemoteObject, ISceneContainer
    {
        private readonly string id;
        private readonly RealtimeTimestamp sceneListTimestamp;

        /// <summary>
        /// The HAL timestamp of the next scene output; GetOutputValues moves it on.
        /// </summary>
        protected HALTimestamp Timestamp = new HALTimestamp(0);

        protected AbstractSceneContainer(string id)
        {
            this.id = id;
            sceneListTimestamp = new RealtimeTimestamp(id);
        }

        public string ID
        {
            get { return id; }
        }

        public string ContainerID
        {
            get { return ID; }
        }

        public abstract string FQN { get; }

        public IRealtimeTimestamp SceneListTimestamp
        {
            get { return sceneListTimestamp; }
        }

        /// <summary>
        /// Restarts the shared realtime timestamp from now, as when playback starts.
        /// </summary>
        protected void initializeTimestamp()
        {
            sceneListTimestamp.initialize();
        }

        public virtual TriggerValue setSceneTrigger(IScene scene, string triggerName, string triggerValue)
        {
            return TriggerValue.EMPTY;
        }

        public virtual TriggerValue getSceneTrigger(IScene scene)
        {
            return TriggerValue.EMPTY;
        }

        public bool Dirty { get; protected set; }

        public event PropertyChangedEvent PropertyChanged;

        public event EventHandler Disposed;

        protected virtual void OnPropertyChanged(PropertyChangedEventArgs args)
        {
            Dirty = true;
            PropertyChanged?.Invoke(this, args);
        }

        protected override void DisposeHook(bool disposing)
        {
            base.DisposeHook(disposing);
            sceneListTimestamp.Dispose();
            Disposed?.Invoke(this, EventArgs.Empty);
        }

        public override string ToString()
        {
            return GetType().Name + ": " + ID;
        }
    }
}
