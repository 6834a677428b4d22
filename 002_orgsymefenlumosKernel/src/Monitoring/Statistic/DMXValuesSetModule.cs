using org.symefen.lumos.Kernel.Run;
using LumosLIB.Tools;

namespace org.symefen.lumos.Kernel.Monitoring.Statistic
{
    /// <summary>
    /// A Statistic module for the amount of calculated dmx values
    /// </summary>
    internal class DMXValuesSetModule : Abstract4ValStatisticModule
    {
        public DMXValuesSetModule()
            : base("DMX Values Set")
        { }

        /// <summary>
        /// Looked up by group and name on every access, so a slot registered later is still found.
        /// </summary>
        private MonitorSlot Slot
        {
            get
            {
                return KernelMonitoringManager.getInstance().findMonitorSlot("DMX Universe", "DMX Values Set");
            }
        }

        /// <summary>
        /// Gets current value of this module
        /// </summary>
        /// <returns>the current value</returns>
        protected override double? CurrentValue
        {
            get
            {
                // Null while no such slot is registered.
                return Slot?.Value;
            }
        }

        /// <summary>
        /// Formats a double value of this module
        /// </summary>
        /// <param name="input">input, expected to be a double</param>
        /// <returns>the formatted string</returns>
        protected override string FormatDoubleValue(double input)
        {
            // Formatting is left to FormatDecimal; the value itself is not changed here.
            return input.FormatDecimal();
        }
    }
}
