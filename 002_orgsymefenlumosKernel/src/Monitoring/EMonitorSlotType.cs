namespace org.symefen.lumos.Kernel.Monitoring {
    /// <summary>
    /// How a monitor slot treats the values it gets.
    /// </summary>
    public enum EMonitorSlotType {
        /// <summary>
        /// Counts Increment calls.
        /// </summary>
        STANDARD,
        COUNTER = STANDARD,
        /// <summary>
        /// Holds the last value given to SetMonitoringValue (or their average).
        /// </summary>
        GAUGE,
        /// <summary>
        /// A GAUGE of durations in ms.
        /// </summary>
        TIME,
        /// <summary>
        /// A GAUGE of ms between calls.
        /// </summary>
        CallFrequency,
        /// <summary>
        /// Counts Increment calls per second; ValueBackup holds the count of the last second.
        /// </summary>
        ResetCounter,
        /// <summary>
        /// Like ResetCounter, shown as the count of the last second.
        /// </summary>
        MOMENTARY,
        /// <summary>
        /// Counts the distinct values given to SetMonitoringValue per second.
        /// </summary>
        CountCalls,
        /// <summary>
        /// Counts the distinct values given to SetMonitoringValue until Reset is called.
        /// </summary>
        CountCallsReset
    }
}
