/*
 * Console visibility states: HIDDEN is 0, SHOW is 1, MINIMIZED is 6.
 */
namespace org.symefen.lumos.Kernel.Run {
    public enum EConsoleVisibility {
        SHOW        = 1,
        MINIMIZED   = 1 << 2 | 1 << 1,
        HIDDEN      = 0
    }
}
