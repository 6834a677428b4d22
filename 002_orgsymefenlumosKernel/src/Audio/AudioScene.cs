/*
 * Scene that drives the audio manager instead of device outputs: playing it pauses, plays or stops
 * a named audio resource, and GetOutputValues returns null. The resource name and action persist
 * under an AudioScene child of the scene's managed tree item, and cloning copies both onto a scene
 * with a new GUID id.
 */
using LumosLIB.Kernel.Log;
using org.symefen.lumos.Kernel.Exceptions;
using org.symefen.lumos.Kernel.Log;
using org.symefen.lumos.Kernel.Resource;
using org.symefen.lumos.Kernel.Scene;
using System;
using System.Collections.Generic;

namespace org.symefen.lumos.Kernel.Audio
{
    public class AudioScene : AbstractScene, IAudioScene
    {
        private static readonly ILumosLog log = LumosLogger.getInstance(typeof(AudioScene));
        internal AudioScene(string id) : base(id, ESceneType.Audio)
        {
        }

        public string AudioRescourceName { get; set; }

        public EAudioAction Action { get; set; }

        public override Dictionary<DeviceProperties.DevicePropertyID, Scene.IOutputValue> GetOutputValues(ref HAL.HALTimestamp listTimestamp)
        {
            return null;
        }

        public override void play()
        {
            // The order is fixed: base playing comes first, then the audio action, and
            // OnScenePlayed runs only after the audio call has been made.
            base.play();

            doAction();

            OnScenePlayed();
        }

        public override void bypass(ESceneBypassedType bypassedType)
        {
            base.bypass(bypassedType);
        }

        private void doAction()
        {
            // A null resource name makes playing silent, and any Action other than Pause, Play or
            // Stop also does nothing.
            if (AudioRescourceName != null)
            {
                switch (Action)
                {
                    case EAudioAction.Pause:
                        AudioManager.getInstance().Pause(AudioRescourceName);
                        break;
                    case EAudioAction.Play:
                        AudioManager.getInstance().Play(AudioRescourceName, false, null);
                        break;
                    case EAudioAction.Stop:
                        AudioManager.getInstance().Stop(AudioRescourceName);
                        break;
                }
            }
        }

        protected override AbstractScene CreateClonedInstance()
        {
            var cloned = new AudioScene(Guid.NewGuid().ToString());
            cloned.AudioRescourceName = AudioRescourceName;
            cloned.Action = Action;

            return cloned;
        }

        public override void loadFromManagedTree(ManagedTreeItem item, LumosIOContext context)
        {
            base.loadFromManagedTree(item, context);

            // Without an AudioScene child, the current values stay as they were; with one, both
            // values must be present or ItemLoadException is thrown.
            if (item.GetChild("AudioScene") != null) {
                var audio = item.GetChild("AudioScene");

                if (!audio.hasValue<string>("AudioRescourceName"))throw ItemLoadException.UnableToLoad("AudioRescourceName", "AudioScene");
                if (!audio.hasValue<EAudioAction>("Action"))throw ItemLoadException.UnableToLoad("Action", "AudioScene");

                AudioRescourceName = audio.getValue<string>("AudioRescourceName");
                Action = audio.getValue<EAudioAction>("Action");
            }
        }

        public override void saveToManagedTree(ManagedTreeItem item, LumosIOContext context)
        {
            base.saveToManagedTree(item, context);

            // A scene with a null resource name writes no child, so its Action is not saved, and a
            // later load leaves Action unchanged.
            if (AudioRescourceName != null)
            {
                ManagedTreeItem audio = new ManagedTreeItem("AudioScene");
                audio.setValue<string>("AudioRescourceName", AudioRescourceName);
                audio.setValue<EAudioAction>("Action", Action);

                item.AddChild(audio);
            }
        }

        protected override bool SaveAndLoadEntries
        {
            get
            {
                return false;
            }
        }
    }
}
