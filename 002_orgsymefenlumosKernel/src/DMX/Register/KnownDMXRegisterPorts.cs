/*
 * Named port numbers passed as the port argument of DMX register calls.
 */
namespace org.symefen.lumos.Kernel.DMX.Register
{
    public static class KnownDMXRegisterPorts
    {
        public const int BASELINE = 0;

        public const int DEFAULT = 1;

        public const int PROCEDURES = 2;

        public const int DEACTIVATED = 14;
    }
}
