/*
 * Extends the intensity master with a fader value per device group, read and set by group ID
 * string.
 */
using org.symefen.lumos.Kernel.Run;

namespace org.symefen.lumos.Kernel.Master
{
    public interface IMasterManager : IIntensityMaster
    {
        double getDeviceGroupFaderValue(string groupId);

        bool setDeviceGroupFaderValue(string groupId, double intensity);
    }
}
