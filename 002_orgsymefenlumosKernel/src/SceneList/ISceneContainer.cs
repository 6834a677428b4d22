/*
 * A container identified by ContainerID with a scene list timestamp; it sets a scene's trigger by
 * trigger name and value and reads it back.
 */
using System;
using org.symefen.lumos.Kernel.Log;
using org.symefen.lumos.Kernel.Naming;
using org.symefen.lumos.Kernel.Scene;
using org.symefen.lumos.Kernel.Scene.Trigger;

namespace org.symefen.lumos.Kernel.SceneList {
    public interface ISceneContainer : ILookupable, IDisposable {
        string ContainerID { get; }
        IRealtimeTimestamp SceneListTimestamp { get; }

        TriggerValue setSceneTrigger(IScene scene, string triggerName, string triggerValue);

        TriggerValue getSceneTrigger(IScene scene);

    }
}
