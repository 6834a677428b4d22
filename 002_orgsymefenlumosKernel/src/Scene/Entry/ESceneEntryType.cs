namespace org.symefen.lumos.Kernel.Scene.Entry
{
    /// <summary>
    /// Kind of a scene entry: a value of its own, or a reference to a preset entry. NORMAL and
    /// PROPERTY are the names some callers read for VALUE, PRESET_REFERENCE the one for PRESET.
    /// </summary>
    public enum ESceneEntryType
    {
        VALUE = 0,
        PRESET,

        NORMAL = VALUE,
        PROPERTY = VALUE,
        PRESET_REFERENCE = PRESET
    }
}
