using org.symefen.lumos.Kernel.Scene.Trigger;
using org.symefen.lumos.Kernel.SceneList.ValuesStack;

namespace org.symefen.lumos.Kernel.Scene
{
    /// <summary>
    /// The cue settings of a scene as the GUI and the input graph see them.
    /// </summary>
    public interface IGUIScene
    {
        SceneNumber GUINumber { get; set; }

        bool GUISceneEnabled { get; set; }

        TriggerValue GUITriggerValue { get; set; }

        bool GUIAutoprepareEnabled { get; set; }

        string GUIComment { get; set; }

        bool TakeFades { get; set; }

        ESceneType Type { get; }
    }
}
