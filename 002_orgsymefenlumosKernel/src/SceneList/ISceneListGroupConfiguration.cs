using org.symefen.lumos.Kernel.DefaultConfiguration;
using org.symefen.lumos.Kernel.Resource;

namespace org.symefen.lumos.Kernel.SceneList
{
    /// <summary>
    /// The default configuration of a scene list group (see SceneListGroupConfiguration).
    /// </summary>
    public interface ISceneListGroupConfiguration : IDefaultParameterable, ILumosSaveable
    {
    }
}
