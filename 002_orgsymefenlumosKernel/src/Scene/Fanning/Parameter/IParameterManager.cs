using org.symefen.lumos.Kernel.Run;

namespace org.symefen.lumos.Kernel.Scene.Fanning.Parameter
{
    /// <summary>
    /// The manager of the fanning parameters; it takes part in project load, save and close,
    /// where it drops the parameter instances of the closed project.
    /// </summary>
    public interface IParameterManager : ILumosProjectManager
    {
    }
}
