using System.Collections.ObjectModel;
using org.symefen.lumos.Kernel.SceneList;

namespace org.symefen.lumos.Kernel.Project
{
    /// <summary>
    /// The part of the scene list manager the GUI uses.
    /// </summary>
    public interface IGUISceneListManager
    {
        ReadOnlyCollection<IGUISceneList> GUISceneLists { get; }
    }
}
