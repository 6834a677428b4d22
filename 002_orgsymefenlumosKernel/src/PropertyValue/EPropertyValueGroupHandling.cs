namespace org.symefen.lumos.Kernel.PropertyValue
{
    /// <summary>
    /// How the value of a group entry is spread over the properties of the group. This is a hint
    /// for the GUI and for the fanning of scene entries.
    /// </summary>
    public enum EPropertyValueGroupHandling
    {
        /// <summary>
        /// Every property of the group is fanned on its own.
        /// </summary>
        INDIVIDUAL = 0,
        /// <summary>
        /// Fanned per device; a property found in several devices of the group counts once per device.
        /// </summary>
        GROUP_DUPLICATES = 1,
        /// <summary>
        /// Fanned over whole devices: all properties of one device get the same value.
        /// </summary>
        WHOLE_GROUP = 2,
        /// <summary>
        /// Nothing chosen yet; such a value is spread like INDIVIDUAL.
        /// </summary>
        Undefined = INDIVIDUAL
    }
}
