/*
 * OSC answer kinds: UNKNOWN plus list replies for devices, device groups and scenelists.
 */
namespace org.symefen.lumos.Kernel.Net
{
    public enum EOscAnswerCommand
    {
        UNKNOWN,

        DEVICE_LIST,

        DEVICE_GROUP_LIST,

        SCENELIST_LIST
    }
}
