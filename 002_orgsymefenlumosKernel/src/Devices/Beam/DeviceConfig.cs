using System;

namespace org.symefen.lumos.Kernel.Devices.Beam
{
    /// <summary>
    /// One configuration entry of a device from its DDF (e.g. "defaultdisplaystyle" = "matrix").
    /// </summary>
    [Serializable]
    public class DeviceConfig
    {
        public DeviceConfig(string name, string value)
        {
            Name = name;
            Value = value;
        }

        public string Name { get; private set; }

        public string Value { get; private set; }

        public override string ToString()
        {
            return Name + "=" + Value;
        }
    }
}
