/*
 * Contract for an output destination whose output can be marked as blocked.
 */
namespace org.symefen.lumos.Kernel.Mixer
{
    public interface IHALOutputDestination
    {
        bool Blocked { get; set; }
    }
}
