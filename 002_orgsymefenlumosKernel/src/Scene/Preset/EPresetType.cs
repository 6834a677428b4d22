namespace org.symefen.lumos.Kernel.Scene.Preset
{
    /// <summary>
    /// How a preset is invoked or attached (Entry, Property, Global, Device, Programmer) and how
    /// a preset entry resolves its group and values (the upper-case kinds).
    /// </summary>
    public enum EPresetType
    {
        DEVICE_GROUP_AND_PROPERTY_VALUE_PRESET = 0,
        DEVICE_GROUP_PRESET,
        EXCLUSIVE,
        PRIORITY,
        Entry,
        Property,
        Global,
        Device,
        Programmer
    }
}
