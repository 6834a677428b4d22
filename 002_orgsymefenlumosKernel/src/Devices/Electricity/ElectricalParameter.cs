using System;

namespace org.symefen.lumos.Kernel.Devices.Electricity
{
    /// <summary>
    /// A device parameter about the device's power draw; the device's ElectricalMetadata answers
    /// it.
    /// </summary>
    [Serializable]
    public class ElectricalParameter : DeviceParameter
    {
        public const string PARA_STATIC_WATTAGE = "Static Wattage";
        public const string PARA_DIMMER_WATTAGE = "Dimmer Wattage";

        public ElectricalParameter(string name) : base(name, typeof(double))
        {
        }
    }
}
