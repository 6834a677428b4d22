using System.Collections.ObjectModel;
using org.symefen.lumos.Kernel.Scene;

namespace org.symefen.lumos.Kernel.SceneList
{
    /// <summary>
    /// The part of a scene list the GUI, the executors, the timecode tracks and the input graph
    /// use: its state and the levels an executor's fader sets.
    /// </summary>
    public interface IGUISceneList
    {
        string ID { get; }

        string Name { get; }

        ReadOnlyCollection<IGUIScene> GUIScenes { get; }

        ESceneListState State { get; }

        /// <summary>
        /// Index of the current and of the next scene; -1 for none.
        /// </summary>
        int Index { get; }

        int NextIndex { get; }

        double Intensity { get; set; }

        double FadeFactor { get; set; }

        double SpeedFactor { get; set; }
    }
}
