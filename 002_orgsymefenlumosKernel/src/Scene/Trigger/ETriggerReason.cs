/*
 * Trigger reasons; UNKNOWN is 0, so it is the default value.
 */
namespace org.symefen.lumos.Kernel.Scene.Trigger {
    public enum ETriggerReason {
        UNKNOWN = 0,
        SCENELIST_START,
        GO,
        GOTO,
        GONEXT,
        GOBACK,
        SCENE_FADING,
        SCENE_PLAYING
    }
}
