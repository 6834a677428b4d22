namespace org.symefen.lumos.Kernel.Scene.Entry
{
    /// <summary>
    /// A scene that runs an action; no such scene is implemented, so CreateActionScene gives null.
    /// </summary>
    public interface IActionScene : IScene
    {
    }
}
