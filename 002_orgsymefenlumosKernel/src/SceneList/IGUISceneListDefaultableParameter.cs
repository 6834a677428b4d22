namespace org.symefen.lumos.Kernel.SceneList
{
    /// <summary>
    /// The cue defaults of a scene list as the GUI sees them (see
    /// ISceneListDefaultableParameter).
    /// </summary>
    public interface IGUISceneListDefaultableParameter
    {
    }
}
