namespace org.symefen.lumos.Kernel.Beat
{
    public static class TimeTools
    {
        /// <summary>
        /// Frequency of a period given in milliseconds, e.g. 500 ms gives 2 Hz; 0 ms gives 0.
        /// </summary>
        public static double HertzFromMilliseconds(double milliseconds)
        {
            return milliseconds > 0 ? 1000.0 / milliseconds : 0;
        }

        /// <summary>
        /// Beats per minute of a beat interval in milliseconds, e.g. 500 ms gives 120 BPM; 0 ms
        /// gives 0.
        /// </summary>
        public static double BPMFromMilliseconds(double milliseconds)
        {
            return milliseconds > 0 ? 60000.0 / milliseconds : 0;
        }
    }
}
