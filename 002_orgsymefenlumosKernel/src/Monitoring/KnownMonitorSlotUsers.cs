/*
 * Shared string constants that name the known users of monitoring slots.
 */
namespace org.symefen.lumos.Kernel.Monitoring
{
    public static class KnownMonitorSlotUsers
    {
        public const string MIXER = "Mixer";

        public const string DMX_UNIVERSE = "DMX Universe";
    }
}
