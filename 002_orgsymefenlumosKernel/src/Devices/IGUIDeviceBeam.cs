namespace org.symefen.lumos.Kernel.Devices
{
    /// <summary>
    /// What the GUI sees of a beam: its ID and its 1-based number within the device.
    /// </summary>
    public interface IGUIDeviceBeam
    {
        string ID { get; }

        uint BeamNumber { get; }
    }
}
