using System;
using System.Drawing;

namespace org.symefen.lumos.Kernel.Devices
{
    /// <summary>
    /// The colour a device or beam is shown in (its DDF default display or beam colour).
    /// </summary>
    [Serializable]
    public class DeviceColor
    {
        public DeviceColor(Color color)
        {
            Color = color;
        }

        public Color Color { get; private set; }

        public static implicit operator DeviceColor(Color color)
        {
            return new DeviceColor(color);
        }

        public override bool Equals(object obj)
        {
            DeviceColor other = obj as DeviceColor;
            return other != null && other.Color.ToArgb() == Color.ToArgb();
        }

        public override int GetHashCode()
        {
            return Color.ToArgb();
        }

        public override string ToString()
        {
            return Color.Name;
        }
    }
}
