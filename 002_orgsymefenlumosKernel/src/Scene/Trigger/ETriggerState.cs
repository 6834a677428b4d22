/*
 * Trigger states; STOPPED is 0, so it is the default.
 */
namespace org.symefen.lumos.Kernel.Scene.Trigger {
    public enum ETriggerState { STOPPED, STARTED, TRIGGERED }
}
