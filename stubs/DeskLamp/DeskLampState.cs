// Stand-in for the desk lamp library's lamp record: what one connected lamp currently shows, kept in memory.
using System.Drawing;

namespace DeskLamp.Lib.Utils
{
    public sealed class DeskLampState
    {
        public DeskLampState(string id)
        {
            ID = id;
            Color = Color.White;
        }

        public string ID { get; }
        public byte Brightness { get; internal set; }
        public Color Color { get; internal set; }
        public byte Strobe { get; internal set; }
    }
}
