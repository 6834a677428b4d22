/*
 * Runnable option flags 1, 2, 4 and 8; DEFAULT shares value 8 with IS_BACKGROUND.
 */
using System;

namespace org.symefen.lumos.Kernel.Run {
    [Flags]
    public enum ERunnableOptions {
        NONE =              0,
        AUTO_RESTART =      1 << 0,
        BREAK_ON_EXCEPTION =1 << 1,
        IGNORE_EXCEPTION =  1 << 2,
        IS_BACKGROUND =     1 << 3,
        DEFAULT =           1 << 3
    }
}
