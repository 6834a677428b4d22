/*
 * Holds timings in a two-level map, first by an int key and then by device property ID; it starts
 * empty, and callers fill the dictionary through the readonly field.
 */
using System.Collections.Generic;

using org.symefen.lumos.Kernel.DeviceProperties;

// ReSharper disable once CheckNamespace
namespace org.symefen.lumos.Kernel.SceneList.ValuesStack
{
    public sealed class PropertyFadeDelayTimings
    {
        public readonly Dictionary<int, Dictionary<DevicePropertyID, FadeDelayTimings>> Timings;

        public PropertyFadeDelayTimings()
        {
            Timings = new Dictionary<int, Dictionary<DevicePropertyID, FadeDelayTimings>>();
        }
    }
}
