using System;
using System.Drawing;

namespace org.symefen.lumos.Kernel.HAL.Handler.Matrix
{
    /// <summary>
    /// One device patched into a matrix: Region.X is the column, Region.Y the row of its top-left
    /// pixel, Width/Height the pixels it covers.
    /// </summary>
    [Serializable]
    public class MatrixPatch
    {
        public MatrixPatch(string deviceID, EPatchType type, Rectangle region)
        {
            DeviceID = deviceID;
            Type = type;
            Region = region;
        }

        public string DeviceID { get; private set; }

        public EPatchType Type { get; private set; }

        public Rectangle Region { get; private set; }

        public override string ToString()
        {
            return DeviceID + " " + Type + " " + Region;
        }
    }
}
