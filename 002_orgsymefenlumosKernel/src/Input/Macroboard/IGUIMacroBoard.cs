namespace org.symefen.lumos.Kernel.Input.Macroboard
{
    /// <summary>
    /// A connected key panel: its ID and its number of buttons across (Width) and down (Height).
    /// </summary>
    public interface IGUIMacroBoard
    {
        string ID { get; }

        uint Width { get; }

        uint Height { get; }
    }
}
