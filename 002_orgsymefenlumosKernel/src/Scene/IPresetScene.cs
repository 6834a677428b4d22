/*
 * A scene that adds a settable preset; since IScene and IPreset are both entry containers, the
 * preset and the scene each hold entries.
 */
using org.symefen.lumos.Kernel.Devices;
using org.symefen.lumos.Kernel.Project;
using org.symefen.lumos.Kernel.DeviceProperties;
using org.symefen.lumos.Kernel.Scene.Trigger;
using org.symefen.lumos.Kernel.SceneList;
using org.symefen.lumos.Kernel.Log;
using org.symefen.lumos.Kernel.Mixer.Register;
using org.symefen.lumos.Kernel.Scene.Preset;
using org.symefen.lumos.Kernel.Scene.Entry;

namespace org.symefen.lumos.Kernel.Scene {
    public interface IPresetScene : IScene {
        IPreset Preset { get; set; }
    }
}
