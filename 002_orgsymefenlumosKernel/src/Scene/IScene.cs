/*
 * Declares a scene: an entry container and saveable project item with a settable trigger and a
 * link to a scene container. It exposes play and bypass, and GetOutputValues and GetTimes turn its
 * entries into output values and fade/delay timings keyed by DevicePropertyID. Events report
 * changes, waiting, bypass and playing.
 */
using System;
using System.Collections.Generic;

using org.symefen.lumos.Kernel.Devices;
using org.symefen.lumos.Kernel.Project;
using org.symefen.lumos.Kernel.DeviceProperties;
using org.symefen.lumos.Kernel.Naming;
using org.symefen.lumos.Kernel.Scene.Fade;
using org.symefen.lumos.Kernel.Scene.Trigger;
using org.symefen.lumos.Kernel.SceneList;
using org.symefen.lumos.Kernel.Log;
using org.symefen.lumos.Kernel.Mixer.Register;
using org.symefen.lumos.Kernel.Resource;
using System.Runtime.Remoting;
using org.symefen.lumos.Kernel.Resource.Datastore;
using LumosLIB.GUI.Windows.Programmer;
using org.symefen.lumos.Kernel.PropertyValue;
using org.symefen.lumos.Kernel.HAL;
using org.symefen.lumos.Kernel.SceneList.ValuesStack;
using org.symefen.lumos.Kernel.Scene.Entry;

namespace org.symefen.lumos.Kernel.Scene {
    /// <summary>
    /// A scene is the base unit of content for all outputs inside lumos.
    /// </summary>
    public interface IScene :IGUIScene, IEntryContainer, IProjectItem, ILumosSaveable {
        /// <summary>
        /// Gets or sets the ISceneTrigger that should be used to start the scene.
        /// </summary>
        ISceneTrigger Trigger { get; set; }

        long SceneStartOffset { get; set; }

        event EventHandler SceneChanged;

        event EventHandler<WaitEventArgs> SceneWaiting;
        event EventHandler<SceneBypassedEventArgs> SceneBypassed;

        HALTimestamp CurrentOutputValueTimestamp { get; set; }
        ISceneContainer SceneContainer { get; set; }
        RealtimeTimestamp FilterTimestamp { get; set;  }

        void play();

        /// <summary>
        /// baseTimestamp is passed by ref, so the method can write a new timestamp back into the
        /// caller's variable.
        /// </summary>
        Dictionary<DevicePropertyID, IOutputValue> GetOutputValues(ref HALTimestamp baseTimestamp);

        /// <summary>
        /// Fills the dictionary the caller passes in instead of returning a new one.
        /// </summary>
        void GetTimes(Dictionary<DevicePropertyID, EntryFadeDelayTimings> timings, OutputValuesContext context);

        event EventHandler ScenePlayed;
        
        int SceneIndex { get; set; }

        void bypass(ESceneBypassedType bypassedType);

        /// <summary>
        /// Takes split parts and an int pointer, the same pattern as IPreset.lookupPreset.
        /// </summary>
        object lookupScene(string[] parts, int pointer);

        IScene copy();
        IScene copy(ProgrammerFilterPredicate predicate);
    }
}
