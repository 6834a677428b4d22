// Stand-in for the maker's shared library (DMXLIB): DMX constants.
namespace DMXLIB
{
    public static class LumosDMXConstants
    {
        /// <summary>
        /// Channels of one DMX universe.
        /// </summary>
        public const int UNIVERSE_SIZE = 512;
    }
}
