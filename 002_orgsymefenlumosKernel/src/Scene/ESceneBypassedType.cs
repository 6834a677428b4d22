namespace org.symefen.lumos.Kernel.Scene
{
    /// <summary>
    /// How a scene list passed over a scene without playing it.
    /// </summary>
    public enum ESceneBypassedType
    {
        FADE_IN = 0,
        BYPASS_FORWARD,
        BYPASS_BACKWARD
    }
}
