/*
 * Immutable record that pairs a Start and Stop integer with a beam ID and a device property ID;
 * all four fields are set once in the constructor.
 */
using org.symefen.lumos.Kernel.DeviceProperties;

// ReSharper disable once CheckNamespace
namespace org.symefen.lumos.Kernel.SceneList.ValuesStack
{
    public sealed class AutoprepareRange
    {
        public readonly int Start;
        public readonly int Stop;
        public readonly string BeamID;
        public readonly DevicePropertyID PropertyID;

        public AutoprepareRange(int start, int stop, string beamId, DevicePropertyID propId)
        {
            this.Start = start;
            this.Stop = stop;
            this.BeamID = beamId;
            this.PropertyID = propId;
        }
    }
}
