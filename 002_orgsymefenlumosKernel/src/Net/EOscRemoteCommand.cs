/*
 * OSC remote commands: UNKNOWN, list requests, and set commands for devices and device groups.
 */
namespace org.symefen.lumos.Kernel.Net
{
    public enum EOscRemoteCommand
    {
        UNKNOWN,

        GET_DEVICE_LIST,

        GET_DEVICE_GROUP_LIST,

        GET_SCENELIST_LIST,

        SET_DEVICE,

        SET_DEVICE_GROUP,
    }
}
