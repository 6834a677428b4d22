namespace org.symefen.lumos.Kernel.Scene
{
    /// <summary>
    /// Kind of a scene. SCENE is a plain scene with its own values; NORMAL, Scene and LOCAL are
    /// the names some callers read for it, PRESET_REFERENCE the one for PRESET.
    /// </summary>
    public enum ESceneType
    {
        SCENE = 0,
        PRESET,
        SCENELIST,
        Audio,

        NORMAL = SCENE,
        Scene = SCENE,
        LOCAL = SCENE,
        PRESET_REFERENCE = PRESET
    }
}
