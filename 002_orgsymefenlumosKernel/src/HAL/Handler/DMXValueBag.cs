namespace org.symefen.lumos.Kernel.HAL.Handler
{
    /// <summary>
    /// The DMX bytes of one value, coarse to ultrafine. A default bag is not Initialized and
    /// stands for "no channel value".
    /// </summary>
    public struct DMXValueBag
    {
        public DMXValueBag(byte dmxValue, byte fineDmxValue, byte ultraDmxValue, byte ultraFineDmxValue)
        {
            DMXValue = dmxValue;
            FineDMXValue = fineDmxValue;
            UltraDMXValue = ultraDmxValue;
            UltraFineDMXValue = ultraFineDmxValue;
            Initialized = true;
        }

        public byte DMXValue { get; }
        public byte FineDMXValue { get; }
        public byte UltraDMXValue { get; }
        public byte UltraFineDMXValue { get; }
        public bool Initialized { get; }

        public override string ToString()
        {
            return Initialized ? DMXValue + "/" + FineDMXValue + "/" + UltraDMXValue + "/" + UltraFineDMXValue : "-";
        }
    }
}
