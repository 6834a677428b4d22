/*
 * Correlation flags: SKIP, GPU and CPU are bits 1, 2 and 4; CPU_GPU is 6.
 */
using System;

namespace org.symefen.lumos.Kernel.Run {
    [Flags]
    public enum ECorrelationMode {
        NONE        = 0,
        SKIP        = 1 << 0,
        GPU         = 1 << 1,
        CPU         = 1 << 2,
        CPU_GPU     = 1 << 1 | 1 << 2
    }
}
