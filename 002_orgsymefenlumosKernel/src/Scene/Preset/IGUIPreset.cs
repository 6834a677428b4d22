namespace org.symefen.lumos.Kernel.Scene.Preset
{
    /// <summary>
    /// A preset as the GUI sees it; it reads the rest through IGUIEntryContainer.
    /// </summary>
    public interface IGUIPreset
    {
    }
}
