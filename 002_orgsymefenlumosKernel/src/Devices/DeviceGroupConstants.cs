namespace org.symefen.lumos.Kernel.Devices
{
    public static class DeviceGroupConstants
    {
        /// <summary>
        /// Property name reported when the members of a group change.
        /// </summary>
        public const string PropertyName_DevicesAndGroups = "DevicesAndGroups";
    }
}
