using org.symefen.lumos.Kernel.DefaultConfiguration;
using org.symefen.lumos.Kernel.Resource;

namespace org.symefen.lumos.Kernel.SceneList
{
    /// <summary>
    /// The default configuration of a scene list (see SceneListConfiguration).
    /// </summary>
    public interface ISceneListConfiguration : IDefaultParameterable, ILumosSaveable
    {
    }
}
