namespace org.symefen.lumos.Kernel.Scene.Entry
{
    /// <summary>
    /// Where a programmer value comes from or goes to (see PropertyValueSource): a cue (SCENE), a
    /// preset cue (PRESET_REFERENCE), a preset entry (PRESET_VALUE) or an effect preset.
    /// Scenelist and Preset are the names the GUI's destination sources are read under for
    /// SCENE and PRESET_REFERENCE.
    /// </summary>
    public enum EPropertyValueSourceType
    {
        SCENE = 0,
        PRESET_REFERENCE,
        PRESET_VALUE,
        EffectPreset,

        Scenelist = SCENE,
        Preset = PRESET_REFERENCE
    }
}
