using System.Collections.Generic;
using LumosLIB.Kernel.Scene.Fanning;
using org.symefen.lumos.Kernel.DeviceProperties;
using org.symefen.lumos.Kernel.Devices;

namespace org.symefen.lumos.Kernel.Scene.Entry
{
    /// <summary>
    /// A scene entry as the GUI sees it: its group and property, and its fade and delay (for the
    /// whole group and per device, in ms).
    /// </summary>
    public interface IGUISceneEntry
    {
        string ID { get; }

        ESceneEntryType Type { get; }

        IGUIDeviceGroup GUIDeviceGroup { get; }

        IGUIDeviceProperty GUIDeviceProperty { get; }

        NumericFannedValue GUIDelay { get; set; }

        NumericFannedValue GUIFade { get; set; }

        IReadOnlyDictionary<string, long> GUIDeviceDelay { get; }

        IReadOnlyDictionary<string, long> GUIDeviceFade { get; }
    }
}
