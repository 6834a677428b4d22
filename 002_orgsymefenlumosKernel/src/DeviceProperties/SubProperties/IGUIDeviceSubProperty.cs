namespace org.symefen.lumos.Kernel.DeviceProperties.SubProperties
{
    /// <summary>
    /// What the GUI sees of a sub property: the group it is shown in and whether it is hidden.
    /// </summary>
    public interface IGUIDeviceSubProperty : IGUIDevicePropertyBase
    {
        string SubPropertyCategory { get; }

        bool Hidden { get; }
    }
}
