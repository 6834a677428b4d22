/*
 * Declares a scene trigger with a parent scene list. Scenes are registered under a name and a
 * trigger string, prepared, triggered with a reason and an optional previous scene offset and
 * duration, and deregistered. For each scene it reports trigger values, metadata, the last reason
 * and the waiting state, and it raises waiting and triggered events and lists its supported
 * expressions.
 */
using System;
using System.Collections.ObjectModel;
using org.symefen.lumos.Kernel.DeviceProperties;
using org.symefen.lumos.Kernel.Naming;
using org.symefen.lumos.Kernel.Scene.Fade;
using LumosLIB.Attributes;

namespace org.symefen.lumos.Kernel.Scene.Trigger {
    [AssemblyScanInterface]
    public interface ISceneTrigger : IDisposable {
        event EventHandler<WaitEventArgs> SceneWaiting;
        event EventHandler<TriggerEventArgs> SceneTriggered;

        SceneList.ISceneList Parent { get; set; }

        bool Enabled { get; set; }

        void preparePlay(IScene scene);
        void sceneListStopped();
        bool containsScene(IScene scene);

        TriggerValue getTriggerValues(IScene scene);
        TriggerMetadata getTriggerMetadata(IScene scene);

        bool registerScene(IScene scene, string name, string trigger);
        bool deregisterScene(IScene scene);
        bool triggerScene(IScene scene, ETriggerReason reason, long? prevSceneOffset = null, long? prevSceneDuration = null);

        ETriggerReason getLastReason(IScene scene);

        ReadOnlyCollection<TriggerObject> SupportedExpressions { get; }

        bool IsTriggerWaiting(IScene s);

        void Trigger();
    }
}
