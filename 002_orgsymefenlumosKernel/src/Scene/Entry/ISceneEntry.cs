/*
 * Declares a scene entry: one property value aimed at a device group and property, timed by fanned
 * delay and fade values and a fade curve, and held by an entry container. Entries expand into
 * values and timings per device property, and feed output values into a dictionary keyed by
 * DevicePropertyID.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using org.symefen.lumos.Kernel.Devices;
using org.symefen.lumos.Kernel.DeviceProperties;
using org.symefen.lumos.Kernel.PropertyValue;
using org.symefen.lumos.Kernel.Scene.Fanning;
using org.symefen.lumos.Kernel.Scene.Preset;
using org.symefen.lumos.Kernel.Naming;
using org.symefen.lumos.Kernel.Resource;
using org.symefen.lumos.Kernel.Log;
using org.symefen.lumos.Kernel.Scene.Fade.Curve;
using org.symefen.lumos.Kernel.HAL;
using org.symefen.lumos.Kernel.Mixer.Register;
using org.symefen.lumos.Kernel.SceneList.ValuesStack;

namespace org.symefen.lumos.Kernel.Scene.Entry {
    /// <summary>
    /// Encapsulates a device property with value, delay, and fade time to bo orchestrated.
    /// </summary>
    public interface ISceneEntry : IGUISceneEntry, ILookupable, ILumosSaveable, System.IDisposable {
        /// <summary>
        /// Gets or sets target device group.
        /// </summary>
        IDeviceGroup DeviceGroup { get; set; }

        /// <summary>
        /// Gets or sets devie property target.
        /// </summary>
        IDeviceProperty DeviceProperty { get; }

        IPropertyValue PropertyValue { get; set; }

        int EntryIndex { get; set; }

        /// <summary>
        /// Keyed by DevicePropertyID and computed for the given realtime timestamp;
        /// includeDisabledDevices defaults to false, as it does in the timing methods below.
        /// </summary>
        Dictionary<DevicePropertyID, IPropertyValue> getFannedPropertyValue(IRealtimeTimestamp realTimestamp, bool includeDisabledDevices = false);

        /// <summary>
        /// Gets or sets delay time.
        /// </summary>
        IFannedValue Delay { get; set; }
        /// <summary>
        /// Gets or sets fade time.
        /// </summary>
        IFannedValue Fade { get; set; }
        bool IsValid { get; }

        IEntryContainer EntryContainer { get; set; }

        bool containsPreset(IPreset preset);
        /// <summary>
        /// Reports four times through out parameters instead of a return value, so each caller must
        /// supply four long variables.
        /// </summary>
        void getMaxTimes(out long maxTime, out long fadeStart, out long maxDelay, out long maxFade, bool includeDisabledDevices = false);
        long getSumTime(bool includeDisabledDevices = false);

        /// <summary>
        /// Takes only the set of keys, while insertOutputValues below takes the full map of keys to
        /// output values plus a timestamp and returns a uint.
        /// </summary>
        bool CanInsertOutputValues(HashSet<DevicePropertyID> values);
        uint insertOutputValues(Dictionary<DevicePropertyID, IOutputValue> values, HALTimestamp timestamp, OutputValuesContext context);
        void ResolveFannedTimings(Dictionary<DevicePropertyID, EntryFadeDelayTimings> timings, OutputValuesContext context, bool includeDisabledDevices = false);

        /// <summary>
        /// Returns a new ISceneEntry; IScene and IPreset each declare a copy of their own.
        /// </summary>
        ISceneEntry copy();

        ReadOnlyCollection<IDeviceProperty> UsableDeviceProperties { get; }

        IFadeCurve FadeCurve { get; set; }

        object Tag { get; set; }
        bool SavedTag { get; set; }
    }
}
