/*
 * Combinable load-time flags valued 1, 2 and 4, plus NONE as 0.
 */
namespace org.symefen.lumos.Kernel.Run {
    using System;

    [Flags]
    public enum ELoadTime {
        NONE                = 0,
        AFTER_CONTAINERS    = 1,
        BEFORE_CONTAINERS   = 1 << 1,
        AT_END              = 1 << 2,
    }
}
