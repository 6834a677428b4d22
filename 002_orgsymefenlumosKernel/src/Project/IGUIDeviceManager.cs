namespace org.symefen.lumos.Kernel.Project
{
    /// <summary>
    /// The global fog, heat and cool controls the GUI sets on the device manager.
    /// </summary>
    public interface IGUIDeviceManager
    {
        void SetFogControlState(EFogControlState state);

        void SetHeatControlState(bool state);

        void SetCoolControlState(bool state);
    }
}
