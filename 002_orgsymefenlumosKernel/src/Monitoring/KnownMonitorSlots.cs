/*
 * Shared string constant that names a known monitoring slot.
 */
namespace org.symefen.lumos.Kernel.Monitoring
{
    public static class KnownMonitorSlots
    {
        public const string DMX_VALUES_SET = "DMX Values Set";
    }
}
