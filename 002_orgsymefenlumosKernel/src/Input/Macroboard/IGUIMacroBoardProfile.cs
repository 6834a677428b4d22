using System;

namespace org.symefen.lumos.Kernel.Input.Macroboard
{
    /// <summary>
    /// A profile as the GUI sees it: a grid of Width by Height buttons that a board shows.
    /// </summary>
    public interface IGUIMacroBoardProfile
    {
        event EventHandler<ProfileButtonPressedEventArgs> PressedChanged;

        string ID { get; }

        uint Number { get; set; }

        string Name { get; set; }

        uint Width { get; }

        uint Height { get; }
    }
}
