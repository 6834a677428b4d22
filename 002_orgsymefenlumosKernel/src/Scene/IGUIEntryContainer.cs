using LumosLIB.Kernel.Scene.Fanning;

namespace org.symefen.lumos.Kernel.Scene
{
    /// <summary>
    /// The part of a scene, preset or programmer the GUI and the input graph use.
    /// </summary>
    public interface IGUIEntryContainer
    {
        string ID { get; }

        string Name { get; set; }

        NumericFannedValue GUIFade { get; set; }
    }
}
